/*
 * Shows the driver notice view model in a themed dialog window. The window closes itself when the
 * view model raises CloseRequested.
 */
using GallaVia.Helpers;
using GallaVia.ViewModels;
using System.Windows;

namespace GallaVia.Views;

public partial class PawnIoNoticeWindow : Window
{
    public PawnIoNoticeWindow(PawnIoNoticeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // The view model decides when the dialog ends; the window only reacts by closing.
        viewModel.CloseRequested += (_, _) => Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowFrameStyler.ApplyThemedFrame(this, WindowFrameStyler.ThemeBorderColor, useSystemBackdrop: true);
    }
}
