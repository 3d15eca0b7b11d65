/*
 * Code-behind for a display panels control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class DisplayPanelsView : UserControl
{
    public DisplayPanelsView()
    {
        InitializeComponent();
    }
}
