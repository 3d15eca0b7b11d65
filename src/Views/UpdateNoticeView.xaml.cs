/*
 * Code-behind that only loads the update notice view's XAML markup.
 */
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class UpdateNoticeView : UserControl
{
    public UpdateNoticeView()
    {
        InitializeComponent();
    }
}
