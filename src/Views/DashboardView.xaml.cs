/*
 * Code-behind for a dashboard control that only loads its XAML.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
