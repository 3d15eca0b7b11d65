// Live camera preview via AForge.NET's DirectShow capture. Each frame is
// copied into a frozen WPF bitmap so it can be handed to the UI thread after
// the GDI+ buffer is disposed.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;

namespace GallaVia.Services;

public sealed class CameraService : ICameraService
{
    /// <summary>
    /// Null whenever no capture is running; Start replaces it and Stop clears it before the old
    /// device has finished shutting down.
    /// </summary>
    private VideoCaptureDevice? _device;

    /// <summary>
    /// Raised on the thread AForge uses to deliver frames, not on the UI thread, so handlers must
    /// marshal to the dispatcher; the bitmap is frozen so they can do that.
    /// </summary>
    public event EventHandler<BitmapSource>? FrameReceived;

    public IReadOnlyList<string> GetAvailableCameras()
    {
        // Names come back in enumeration order, so a position in this list is the index Start
        // expects, as long as the set of devices has not changed in between.
        FilterInfoCollection devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        var names = new List<string>(devices.Count);
        foreach (FilterInfo device in devices)
            names.Add(device.Name);
        return names;
    }

    public void Start(int deviceIndex = 0)
    {
        // Stopping first ensures that a second Start does not leave an earlier device still wired
        // to OnNewFrame.
        Stop();
        FilterInfoCollection devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        if (devices.Count == 0)
            throw new InvalidOperationException("No camera devices were found on this system.");
        // An out-of-range index picks the nearest device instead of failing: with two cameras, -1
        // selects 0 and 5 selects 1.
        int index = Math.Clamp(deviceIndex, 0, devices.Count - 1);
        _device = new VideoCaptureDevice(devices[index].MonikerString);
        _device.NewFrame += OnNewFrame;
        _device.Start();
    }

    private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
    {
        using var bitmap = (Bitmap)eventArgs.Frame.Clone();
        BitmapSource frozen = ConvertToBitmapSource(bitmap);
        frozen.Freeze();
        FrameReceived?.Invoke(this, frozen);
    }

    private static BitmapSource ConvertToBitmapSource(Bitmap bitmap)
    {
        var bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Requesting 24bpp RGB makes GDI+ convert frames held in other formats, and its in-memory
        // byte order B,G,R matches WPF's Bgr24 below.
        BitmapData data = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            // BitmapSource.Create copies the pixels out of the locked buffer, so unlocking in
            // finally does not invalidate the returned bitmap.
            return BitmapSource.Create(
                bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgr24, null,
                data.Scan0, data.Stride * bitmap.Height, data.Stride);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>Stops capture; the device itself is shut down in the background.</summary>
    public void Stop()
    {
        VideoCaptureDevice? device = _device;
        _device = null;
        if (device == null)
            return;
        // Detaching the handler here means further frames from this device no longer reach
        // OnNewFrame while the shutdown runs.
        device.NewFrame -= OnNewFrame;
        // AForge's WaitForStop can block for several seconds on devices that
        // were visibly stalled; clicking away to another tab should not wait
        // for that (and would lock up the UI thread if it happened in Close).
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            // Exceptions from the shutdown are swallowed because nothing awaits this task.
            try
            {
                if (device.IsRunning)
                    device.SignalToStop();
                device.WaitForStop();
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Dispose returns before the device has actually stopped, since Stop only starts the shutdown.
    /// </summary>
    public void Dispose() => Stop();
}

public interface ICameraService : IDisposable
{
    event EventHandler<BitmapSource>? FrameReceived;
    IReadOnlyList<string> GetAvailableCameras();
    void Start(int deviceIndex = 0);
    void Stop();
}
