/*
 * Holds one key of the keyboard check: the key, its fixed display label, a settable press count
 * and a skipped mark, both settable values assigned through SetField.
 */
using System.Windows.Input;

namespace GallaVia.ViewModels.Modules
{
    public class KeyCheckItem : ViewModelBase
    {
        int _pressCount;
        bool _isSkipped;

        public KeyCheckItem(Key key, string label)
        {
            Key = key;
            Label = label;
        }

        public Key Key { get; }
        public string Label { get; }

        public int PressCount
        {
            get => _pressCount;
            set => SetField(ref _pressCount, value);
        }

        public bool IsSkipped
        {
            get => _isSkipped;
            set => SetField(ref _isSkipped, value);
        }
    }
}
