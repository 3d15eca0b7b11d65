/*
 * Gives view models INotifyPropertyChanged. SetField assigns a value and raises the change event
 * only when the default comparer finds the new value different, and its bool result lets callers
 * run side effects only on real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GallaVia.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
