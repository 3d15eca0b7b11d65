/*
 * Code-behind that only loads the storage benchmark view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class StorageBenchmarkView : UserControl
{
    public StorageBenchmarkView()
    {
        InitializeComponent();
    }
}
