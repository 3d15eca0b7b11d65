/*
 * Caches one storage benchmark result as an indented JSON file under the user's local application
 * data folder, so a later session can read it back. The constructor fixes the file path and
 * creates the folder up front. Save writes only passed runs with a positive read speed, and Load
 * returns null for a missing, unreadable or zero-speed file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>
/// Persists the last successful SSD measurement in LocalAppData as JSON so a
/// later report can still show it. Passed runs only — failed runs or runs
/// without a read speed are never saved.
/// </summary>
public sealed class StorageResultStore : IStorageResultStore
{
    private readonly string _path;

    public StorageResultStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GallaVia");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "last-ssd-result.json");
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public StorageBenchmarkResult? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var result = JsonSerializer.Deserialize<StorageBenchmarkResult>(File.ReadAllText(_path), JsonOptions);
            // A file that parses to null or holds a non-positive read speed counts as no result,
            // which matches the filter in Save.
            return result is not null && result.SeqReadMBps > 0 ? result : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null; // corrupt or partial-write leftover: treat as "no previous run"
        }
    }

    public void Save(StorageBenchmarkResult result)
    {
        if (!result.Passed || result.SeqReadMBps <= 0) return;
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(result, JsonOptions));
        }
        catch (IOException)
        {
            // best-effort cache only — never block or fail the report
        }
    }
}

public interface IStorageResultStore
{
    StorageBenchmarkResult? Load();
    void Save(StorageBenchmarkResult result);
}
