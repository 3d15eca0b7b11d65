/*
 * Code-behind for a result control that only loads its XAML.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class ResultView : UserControl
{
    public ResultView()
    {
        InitializeComponent();
    }
}
