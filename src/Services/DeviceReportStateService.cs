/*
 * Remembers one site-and-device pair in a text file under the user's local application data
 * folder, storing only an uppercase SHA-256 hex fingerprint. IsAlreadyReported recomputes the
 * fingerprint and compares it with the stored one, MarkReported overwrites it, and Clear deletes
 * it. Because only the latest pair is kept, marking a second site makes the first look unreported
 * again. IOExceptions count as not reported or are ignored.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaVia.Models;

namespace GallaVia.Services;

public sealed class DeviceReportStateService : IDeviceReportStateService
{
    private readonly string _path;

    public DeviceReportStateService()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GallaVia");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "last-reported-device.txt");
    }

    public bool IsAlreadyReported(string siteDomain, DeviceProfile device)
    {
        try
        {
            return File.Exists(_path)
                && string.Equals(File.ReadAllText(_path), Fingerprint(siteDomain, device), StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void MarkReported(string siteDomain, DeviceProfile device)
    {
        try
        {
            File.WriteAllText(_path, Fingerprint(siteDomain, device));
        }
        catch (IOException)
        {
            // It is acceptable to report the same device again if its local state cannot be saved.
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (IOException)
        {
        }
    }

    private static string Fingerprint(string siteDomain, DeviceProfile device)
    {
        // Any change in a serialized DeviceProfile property or in the domain yields a different
        // hash.
        string raw = siteDomain + "\n" + JsonSerializer.Serialize(device);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}

public interface IDeviceReportStateService
{
    bool IsAlreadyReported(string siteDomain, DeviceProfile device);
    void MarkReported(string siteDomain, DeviceProfile device);
    void Clear();
}
