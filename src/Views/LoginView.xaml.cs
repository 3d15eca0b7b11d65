/*
 * Code-behind for the login control: if the logo image fails to load, it is hidden and a fallback
 * element is shown instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaVia.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void LogoImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (LogoImage is not null) LogoImage.Visibility = Visibility.Collapsed;
        if (LogoFallback is not null) LogoFallback.Visibility = Visibility.Visible;
    }
}
