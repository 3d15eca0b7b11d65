/*
 * Stand-in for the camera library AForge.Video / AForge.Video.DirectShow, which no package
 * registry here serves. A camera is a device, so nothing is captured: the cameras are the names
 * listed in the GALLAVIA_CAMERAS environment setting (separated by ';', none by default), and
 * each started device raises NewFrame about 15 times a second with a generated test picture.
 * Only the members that CameraService calls are here.
 */
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) => Frame = frame;

        public Bitmap Frame { get; }
    }
}

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name)
        {
            Name = name;
            MonikerString = "camera:" + name;
        }

        public string Name { get; }
        public string MonikerString { get; }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public const string CamerasVariable = "GALLAVIA_CAMERAS";

        public FilterInfoCollection(Guid category)
        {
            if (category != FilterCategory.VideoInputDevice) return;
            var names = Environment.GetEnvironmentVariable(CamerasVariable) ?? string.Empty;
            AddRange(names.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(n => new FilterInfo(n)));
        }
    }

    public class VideoCaptureDevice
    {
        private readonly string _moniker;
        private Thread? _thread;
        private volatile bool _stopRequested;

        public VideoCaptureDevice(string deviceMoniker) => _moniker = deviceMoniker;

        public event AForge.Video.NewFrameEventHandler? NewFrame;

        public bool IsRunning => _thread is { IsAlive: true };

        public void Start()
        {
            if (IsRunning) return;
            _stopRequested = false;
            _thread = new Thread(Capture) { IsBackground = true, Name = _moniker };
            _thread.Start();
        }

        public void SignalToStop() => _stopRequested = true;

        public void WaitForStop() => _thread?.Join();

        public void Stop()
        {
            SignalToStop();
            WaitForStop();
        }

        /// <summary>A moving bar over a grey ramp, so consecutive frames differ.</summary>
        private void Capture()
        {
            for (int frameNumber = 0; !_stopRequested; frameNumber++)
            {
                using (var frame = new Bitmap(320, 240))
                {
                    using (var graphics = Graphics.FromImage(frame))
                    {
                        for (int x = 0; x < frame.Width; x += 20)
                        {
                            int level = x * 255 / frame.Width;
                            using var brush = new SolidBrush(Color.FromArgb(level, level, level));
                            graphics.FillRectangle(brush, x, 0, 20, frame.Height);
                        }

                        graphics.FillRectangle(Brushes.Red, frameNumber * 8 % frame.Width, 0, 8, frame.Height);
                    }

                    NewFrame?.Invoke(this, new AForge.Video.NewFrameEventArgs(frame));
                }

                Thread.Sleep(66);
            }
        }
    }
}
