/*
 * Code-behind that only loads the battery test view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views.Modules;

public partial class BatteryTestView : UserControl
{
    public BatteryTestView()
    {
        InitializeComponent();
    }
}
