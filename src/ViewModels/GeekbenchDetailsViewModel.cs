/*
 * Base view model that holds the Geekbench result links and the GPU compute API name for a
 * benchmark result, and opens those links in the default browser. ApplyGeekbenchDetails copies the
 * values from an ExternalBenchmarkResult, keeping a URL only when
 * ExternalBenchmarkService.IsGeekbenchResultUrl accepts it. It then raises the notifications that
 * the computed properties depend on. The open command uses the same URL test to enable itself and
 * again before launching.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels;

/// <summary>
/// CPU/GPU links and GPU compute API label for Geekbench 7 results.
/// </summary>
public abstract class GeekbenchDetailsViewModel : ViewModelBase
{
    private string? _geekbenchCpuUrl;
    private string? _geekbenchGpuUrl;
    private string? _gpuApi;

    protected GeekbenchDetailsViewModel()
    {
        OpenResultLinkCommand = new RelayCommand(OpenResultLink,
            parameter => ExternalBenchmarkService.IsGeekbenchResultUrl(parameter as string));
    }

    public string? GeekbenchCpuUrl
    {
        get => _geekbenchCpuUrl;
        private set => SetField(ref _geekbenchCpuUrl, value);
    }

    public string? GeekbenchGpuUrl
    {
        get => _geekbenchGpuUrl;
        private set => SetField(ref _geekbenchGpuUrl, value);
    }

    public string? GpuApi
    {
        get => _gpuApi;
        private set
        {
            // GpuLabel is computed from GpuApi, so it must be re-announced whenever SetField
            // reports a change, or bound views keep the old text.
            if (SetField(ref _gpuApi, value))
                OnPropertyChanged(nameof(GpuLabel));
        }
    }

    /// <summary>
    /// A null or empty API gives plain "GPU", while "Vulkan" gives "GPU · Vulkan".
    /// </summary>
    public string GpuLabel
        => string.IsNullOrEmpty(GpuApi) ? "GPU" : $"GPU · {GpuApi}";

    public bool HasGeekbenchLinks
        => GeekbenchCpuUrl != null || GeekbenchGpuUrl != null;

    public RelayCommand OpenResultLinkCommand { get; }

    public void ApplyGeekbenchDetails(ExternalBenchmarkResult result)
    {
        GeekbenchCpuUrl = ExternalBenchmarkService.IsGeekbenchResultUrl(result.GeekbenchCpuUrl)
            ? result.GeekbenchCpuUrl
            : null;
        GeekbenchGpuUrl = ExternalBenchmarkService.IsGeekbenchResultUrl(result.GeekbenchGpuUrl)
            ? result.GeekbenchGpuUrl
            : null;
        GpuApi = result.GpuApi;
        // HasGeekbenchLinks has no backing field, so it is announced by hand once both URLs are
        // set.
        OnPropertyChanged(nameof(HasGeekbenchLinks));
    }

    private static void OpenResultLink(object? parameter)
    {
        // The URL is checked again even though CanExecute already tested it, because Execute can
        // be called directly without CanExecute.
        if (parameter is not string url || !ExternalBenchmarkService.IsGeekbenchResultUrl(url))
            return;

        // If no browser or handler can be started, the error is swallowed and the click does
        // nothing rather than throwing.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
        }
    }
}
