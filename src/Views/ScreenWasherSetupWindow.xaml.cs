/*
 * Hosts the setup view model and turns its start and cancel events into a true or false dialog
 * result before closing. The themed frame is applied once the window is initialized.
 */
using System.Windows;
using GallaVia.Helpers;
using GallaVia.ViewModels;

namespace GallaVia.Views;

/// <summary>
/// Small companion window of the screen washer. Start hands control to the washer window on
/// the chosen monitor; Cancel abandons the launch.
/// </summary>
public partial class ScreenWasherSetupWindow : Window
{
    public ScreenWasherSetupWindow(ScreenWasherSetupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.StartRequested += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        viewModel.CancelRequested += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs after base initialization, the first point where the window has a native handle.
        // The thick frame is enabled here alongside the theme border colour.
        WindowFrameStyler.ApplyThemedFrame(this, WindowFrameStyler.ThemeBorderColor, enableThickFrame: true);
    }
}
