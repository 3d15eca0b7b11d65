/*
 * Each time the view loads, it opens a fullscreen DisplayTestWindow that shares this view's data
 * context and is owned by the hosting window, then closes that window on unload. The Closed
 * handler nulls the field so a window closed on its own isn't closed again.
 */
using System.Windows;
using GallaVia.ViewModels.Modules;

namespace GallaVia.Views.Modules;

public partial class DisplayTestView : System.Windows.Controls.UserControl
{
    private DisplayTestWindow? _fullScreenWindow;

    public DisplayTestView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _fullScreenWindow = new DisplayTestWindow
        {
            DataContext = DataContext,
            Owner = Window.GetWindow(this),
        };
        _fullScreenWindow.Closed += (_, _) => _fullScreenWindow = null;
        _fullScreenWindow.Show();
        _fullScreenWindow.Activate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _fullScreenWindow?.Close();
        _fullScreenWindow = null;
    }
}
