/*
 * Code-behind for an external benchmark run control; loads XAML only.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class ExternalBenchmarkRunView : UserControl
{
    public ExternalBenchmarkRunView()
    {
        InitializeComponent();
    }
}
