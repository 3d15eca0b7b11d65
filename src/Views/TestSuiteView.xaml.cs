/*
 * Code-behind that only loads the test suite view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class TestSuiteView : UserControl
{
    public TestSuiteView()
    {
        InitializeComponent();
    }
}
