/*
 * Code-behind for the main borderless window. The title-bar buttons call the system minimize,
 * maximize, restore and close commands. The themed frame is applied once the native window exists.
 * Each state change swaps the maximize and restore glyphs and the tooltip, then queues the
 * maximized margin compensation. That compensation reads the nearest monitor's work area through
 * native calls and pads the root layout by however far the window spills past it.
 */
using GallaVia.Helpers;
using GallaVia.Localization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace GallaVia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When the header logo fails to load, the dot and text fallbacks take its place.
    /// </summary>
    private void HeaderLogoImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (HeaderLogoImage is not null) HeaderLogoImage.Visibility = Visibility.Collapsed;
        if (HeaderLogoFallbackDot is not null) HeaderLogoFallbackDot.Visibility = Visibility.Visible;
        if (HeaderLogoFallbackText is not null) HeaderLogoFallbackText.Visibility = Visibility.Visible;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) =>
        SystemCommands.MinimizeWindow(this);

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) =>
        SystemCommands.CloseWindow(this);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native window handle first exists at this point, so the frame styling runs here and
        // not in the constructor.
        WindowFrameStyler.ApplyThemedFrame(this, WindowFrameStyler.ThemeBorderColor, useSystemBackdrop: true);
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        if (MaximizeGlyph is not null) MaximizeGlyph.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        if (RestoreGlyph is not null) RestoreGlyph.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        if (MaximizeButton is not null) MaximizeButton.ToolTip = Loc.T(maximized ? "TitleBar.Restore" : "TitleBar.Maximize");
        // Queued at Loaded priority, which runs after layout, so ActualWidth and ActualHeight
        // reflect the new state.
        Dispatcher.BeginInvoke(new Action(ApplyMaximizedCompensation), DispatcherPriority.Loaded);
    }

    /// Compensates for Windows "over-maximizing" borderless windows: the maximized window grows beyond the
    /// monitor work area, so the overhang is added back as an equal margin on every edge of the root layout.
    private void ApplyMaximizedCompensation()
    {
        if (RootLayout is null)
        {
            return;
        }

        if (WindowState != WindowState.Maximized)
        {
            // When the window is not maximized, any margin left from a previous maximize is
            // removed.
            RootLayout.Margin = new Thickness(0);
            return;
        }

        var hwnd = new WindowInteropHelper(this).Handle;
        // If any native lookup fails, the margin stays as it was.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var monitor = NativeMethods.MonitorFromWindow(hwnd, 2u /* MONITOR_DEFAULTTONEAREST */);
        if (monitor == IntPtr.Zero)
        {
            return;
        }

        var info = new NativeMethods.MonitorInfo { cbSize = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return;
        }

        // The work area is in pixels; dividing by the DPI scale brings it into the same DIPs as `this.Actual*`.
        var dpi = VisualTreeHelper.GetDpi(this);
        var monitorWidth = info.rcWork.Width / dpi.DpiScaleX;
        var monitorHeight = info.rcWork.Height / dpi.DpiScaleY;
        // For example, at 150% scale a 2560-pixel-wide work area is 1706.67 DIPs, and a 1722.67
        // DIP window gives an 8 DIP margin per side. Math.Max turns a window narrower than the
        // work area into 0.
        var overhangX = Math.Max(0d, (ActualWidth - monitorWidth) / 2d);
        var overhangY = Math.Max(0d, (ActualHeight - monitorHeight) / 2d);

        RootLayout.Margin = new Thickness(overhangX, overhangY, overhangX, overhangY);
    }
}
