/*
 * Finds the PawnIO sensor driver and runs the installer that ships beside the app. The driver
 * counts as installed when its service is registered; the installer asks Windows for elevation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace GallaVia.Services;

public interface IPawnIoService
{
    bool IsInstalled { get; }
    string? BundledInstallerPath { get; }
    Task<(bool Succeeded, string? Error)> RunBundledInstallerAsync();
}

public sealed class PawnIoService : IPawnIoService
{
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\PawnIO";
    private const string InstallerName = "PawnIO_setup.exe";
    /// <summary>The user declined the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public bool IsInstalled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServiceKey);
            return key is not null;
        }
    }

    public string? BundledInstallerPath
    {
        get
        {
            var path = Path.Combine(AppContext.BaseDirectory, InstallerName);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>A declined prompt gives (false, null); any other failure carries its reason.</summary>
    public async Task<(bool Succeeded, string? Error)> RunBundledInstallerAsync()
    {
        if (BundledInstallerPath is not { } installer) return (false, null);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(installer, "-install") { UseShellExecute = true, Verb = "runas" });
            if (process is null) return (false, null);
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0 ? (true, null) : (false, $"exit code {process.ExitCode}");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return (false, null);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return (false, e.Message);
        }
    }
}
