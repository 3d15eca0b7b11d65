/*
 * Code-behind that only loads the graphics benchmark view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views.Modules;

public partial class GpuBenchmarkView : UserControl
{
    public GpuBenchmarkView()
    {
        InitializeComponent();
    }
}
