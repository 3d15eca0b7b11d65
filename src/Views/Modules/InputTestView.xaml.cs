/*
 * Feeds the touchpad to the input test: a Precision Touchpad's own contacts through raw input
 * while the view is shown, otherwise the pointer's position over the touch canvas, each as 0-1
 * coordinates for the edge check. Points count only in the touchpad step, once the keyboard
 * result that records the edges exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using GallaVia.Helpers;
using GallaVia.Models;
using GallaVia.ViewModels.Modules;

namespace GallaVia.Views.Modules;

public partial class InputTestView : UserControl
{
    private PrecisionTouchpad? _touchpad;
    private HwndSource? _source;

    public InputTestView()
    {
        InitializeComponent();
    }

    private InputTestViewModel? ViewModel => DataContext as InputTestViewModel;

    private InputTestViewModel? TouchpadStep => ViewModel is { Phase: KeyboardTestPhase.Touchpad } vm ? vm : null;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm || !PrecisionTouchpad.IsPresent()) return;
        _source = PresentationSource.FromVisual(this) as HwndSource;
        if (_source is null || !PrecisionTouchpad.Register(_source.Handle)) return;
        _touchpad = new PrecisionTouchpad();
        _source.AddHook(OnWindowMessage);
        vm.IsPrecisionTouchpad = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_touchpad is null) return;
        _source?.RemoveHook(OnWindowMessage);
        PrecisionTouchpad.Unregister();
        _touchpad.Dispose();
        _touchpad = null;
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == PrecisionTouchpad.WmInput && _touchpad?.HandleInput(lParam) is { } contacts)
        {
            foreach (var contact in contacts) TouchpadStep?.RegisterTouchpadPoint(contact.X, contact.Y);
        }

        return IntPtr.Zero;
    }

    private void OnTouchCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_touchpad is not null || TouchCanvas.ActualWidth <= 0 || TouchCanvas.ActualHeight <= 0) return;
        var point = e.GetPosition(TouchCanvas);
        TouchpadStep?.RegisterTouchpadPoint(point.X / TouchCanvas.ActualWidth, point.Y / TouchCanvas.ActualHeight);
    }

    private void OnTouchCanvasTouchDown(object sender, TouchEventArgs e) => ViewModel?.RegisterTouchInput();
}
