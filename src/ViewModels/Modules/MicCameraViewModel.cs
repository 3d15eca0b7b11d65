/*
 * Shows a live webcam preview and the microphone's level and pitch, then waits for the user to
 * pass or fail the module. ExecuteAsync lists the devices, starts the selected camera and
 * microphone with each failure caught, and awaits the completion task. Service events are
 * marshalled onto the UI dispatcher into bound properties, and finally unsubscribes and stops only
 * the devices that started. The camera can be bypassed on its own, and the module resolves as
 * bypassed once neither a camera nor a running microphone is left.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels.Modules;

public class MicCameraViewModel : TestModuleViewModelBase
{
    private readonly ICameraService _cameraService;
    private readonly IMicTestService _micService;
    private readonly Dispatcher _dispatcher;
    private BitmapSource? _cameraFrame;
    /// <summary>
    /// This level is shown until the microphone reports its first reading.
    /// </summary>
    private double _micDecibelLevel = -60;
    private double _micFrequencyHz;
    private string? _cameraError;
    /// <summary>
    /// Set only after a successful Start. Selection changes, BypassCamera and the finally block act
    /// on a device only when its flag is set.
    /// </summary>
    private bool _cameraStarted;
    private bool _cameraBypassed;
    private bool _micStarted;
    private int _selectedCameraIndex;
    private int _selectedMicrophoneIndex;

    public ObservableCollection<string> AvailableCameras { get; } = [];
    public ObservableCollection<string> AvailableMicrophones { get; } = [];

    public MicCameraViewModel(ICameraService cameraService, IMicTestService micService)
        : base(TestModule.MicCamera, "Mic & Camera Check", "Live webcam preview + microphone level/frequency")
    {
        _cameraService = cameraService;
        _micService = micService;
        _dispatcher = Application.Current.Dispatcher;

        _cameraService.FrameReceived += OnFrameReceived;
        _micService.LevelUpdated += OnMicLevelUpdated;

        ContinueCommand = new RelayCommand(_ => ConfirmPass());
        ReportIssueCommand = new RelayCommand(_ => ConfirmFail());
    }

    public int SelectedCameraIndex
    {
        get => _selectedCameraIndex;
        set
        {
            // Before the module runs, a new index is only stored, and ExecuteAsync's Start call
            // uses it. While it runs, a camera that failed to start can be started this way.
            if (SetField(ref _selectedCameraIndex, value)
                && (_cameraStarted || (Status == ModuleStatus.Running && !IsCameraBypassed)))
                RestartCamera(value);
        }
    }

    public int SelectedMicrophoneIndex
    {
        get => _selectedMicrophoneIndex;
        set
        {
            // The same rule as the camera: a restart happens only once the microphone is running.
            if (SetField(ref _selectedMicrophoneIndex, value) && _micStarted)
                RestartMicrophone(value);
        }
    }

    public BitmapSource? CameraFrame { get => _cameraFrame; private set => SetField(ref _cameraFrame, value); }
    public double MicDecibelLevel { get => _micDecibelLevel; private set => SetField(ref _micDecibelLevel, value); }
    public double MicFrequencyHz { get => _micFrequencyHz; private set => SetField(ref _micFrequencyHz, value); }

    public string? CameraError
    {
        get => _cameraError;
        private set
        {
            // Error changes also refresh CameraNotice, which is what the view shows.
            if (SetField(ref _cameraError, value))
                OnPropertyChanged(nameof(CameraNotice));
        }
    }

    /// <summary>Whether the camera was skipped via the Bypass button.</summary>
    public bool IsCameraBypassed
    {
        get => _cameraBypassed;
        private set
        {
            if (SetField(ref _cameraBypassed, value))
                OnPropertyChanged(nameof(CameraNotice));
        }
    }

    /// <summary>
    /// What to show in the camera area: the bypass notice, an error, or nothing (normal preview).
    /// A single source of truth so bypass can't leave a stale/contradictory error visible.
    /// </summary>
    public string? CameraNotice =>
        IsCameraBypassed ? Loc.T("Mic.CameraBypassed") : CameraError;

    /// <summary>
    /// Skip only this module's camera preview at the user's request. Distinct from
    /// bypassing the whole module, because the microphone is still tested afterwards.
    /// </summary>
    public void BypassCamera()
    {
        // Ignored once already bypassed or once the module has a verdict, so a late click cannot
        // change a passed, failed or bypassed module.
        if (IsCameraBypassed || Status is ModuleStatus.Passed or ModuleStatus.Failed || Status == ModuleStatus.Bypassed)
            return;

        IsCameraBypassed = true;
        // The error is cleared as well, so only the bypass notice remains.
        CameraError = null;
        CameraFrame = null;

        // Release the webcam even if the mic never starts (see ExecuteAsync).
        if (_cameraStarted)
        {
            _cameraStarted = false;
            // Stop errors are swallowed so the bypass still completes.
            try { _cameraService.Stop(); } catch { /* ignore */ }
        }

        // With no microphone running there is nothing left to test.
        if (Status == ModuleStatus.Running && !_micStarted)
            ResolveAsBypassed();
    }

    public RelayCommand ContinueCommand { get; }
    public RelayCommand ReportIssueCommand { get; }

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        RegisterCancellation(cancellationToken);

        // Device enumeration failures must never prevent the module from resolving.
        try
        {
            // An enumeration exception shows its message as the camera error. The list is left
            // empty or partly filled, and that count drives the bypass check below.
            foreach (var camera in _cameraService.GetAvailableCameras()) AvailableCameras.Add(camera);
        }
        catch (Exception ex)
        {
            CameraError = ex.Message;
        }

        try
        {
            foreach (var mic in _micService.GetAvailableMicrophones()) AvailableMicrophones.Add(mic);
        }
        catch
        {
            // No microphone attached — handled below.
        }

        // No camera: skip the preview.
        if (AvailableCameras.Count == 0)
            IsCameraBypassed = true;

        // If Start throws, the error is shown and _cameraStarted stays false. The camera is not
        // marked bypassed, so the module still waits for the user's choice.
        if (!IsCameraBypassed)
        {
            try
            {
                _cameraService.Start(SelectedCameraIndex);
                _cameraStarted = true;
            }
            catch (Exception ex)
            {
                CameraError = ex.Message;
            }
        }

        try
        {
            // Uses the current SelectedMicrophoneIndex, which is zero unless it was changed before
            // this point.
            _micService.Start(SelectedMicrophoneIndex);
            _micStarted = true;
        }
        catch
        {
            // No microphone — handled below.
        }

        // Nothing to test here at all, so resolve rather than leave the module running
        // forever. (Camera-only is still a real pass — the user can confirm from the camera.)
        if (IsCameraBypassed && !_micStarted)
            ResolveAsBypassed();

        try
        {
            // Awaits the user's verdict; the finally block runs however this await ends.
            return await CompletionSource.Task;
        }
        finally
        {
            // Handlers are removed before the devices stop, so later device events no longer reach
            // this view model.
            _cameraService.FrameReceived -= OnFrameReceived;
            _micService.LevelUpdated -= OnMicLevelUpdated;
            if (_cameraStarted) _cameraService.Stop();
            if (_micStarted) _micService.Stop();
        }
    }

    private void RestartCamera(int deviceIndex)
    {
        try
        {
            _cameraService.Start(deviceIndex);
            _cameraStarted = true;
            // Switching back to a live device clears a prior "no device" notice.
            CameraError = null;
        }
        catch (Exception ex)
        {
            // A failing device keeps its message in CameraError; CameraNotice still prefers the
            // bypass text if a bypass is set.
            CameraError = ex.Message;
        }
    }

    private void RestartMicrophone(int deviceIndex)
    {
        try { _micService.Start(deviceIndex); }
        catch
        {
            // Device gone or in use — the current state stands.
        }
    }

    // The camera frame events fire on a background thread — hop to the UI
    // dispatcher before touching any bound properties, or WPF raises
    // InvalidOperationException on every frame.
    private void OnFrameReceived(object? sender, BitmapSource frame) =>
        _dispatcher.BeginInvoke(() => CameraFrame = frame);

    /// <summary>
    /// Decibels and frequency are set in one queued action, so the two readings update together.
    /// </summary>
    private void OnMicLevelUpdated(object? sender, MicLevelEventArgs e) =>
        _dispatcher.BeginInvoke(() =>
        {
            MicDecibelLevel = e.DecibelLevel;
            MicFrequencyHz = e.EstimatedFrequencyHz;
        });
}
