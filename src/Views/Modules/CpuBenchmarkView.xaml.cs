/*
 * Code-behind that only loads the processor benchmark view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views.Modules;

public partial class CpuBenchmarkView : UserControl
{
    public CpuBenchmarkView()
    {
        InitializeComponent();
    }
}
