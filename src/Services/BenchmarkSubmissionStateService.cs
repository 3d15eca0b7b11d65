/*
 * Persists two kinds of state in the same local application data folder as the resume file. One is
 * the most recent accumulated report as a single JSON file. The other is a per-site list of run
 * ids already uploaded, kept as a text file with one id per line. Reads turn a missing or
 * unreadable file into null or an empty set, and writes swallow I/O errors. The constructor also
 * removes a leftover fingerprint file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GallaVia.Models;

namespace GallaVia.Services;

public sealed class BenchmarkSubmissionStateService : IBenchmarkSubmissionStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _reportFilePath;
    private readonly string _dir;

    public BenchmarkSubmissionStateService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(localAppData, "GallaVia");
        Directory.CreateDirectory(dir);
        _dir = dir;
        _reportFilePath = Path.Combine(dir, "last-report.json");

        // The old per-device fingerprint file no longer decides a submission; remove it so it
        // cannot linger stale.
        try
        {
            // File.Delete does not throw when the file is absent, so this is harmless on every
            // start after the first.
            File.Delete(Path.Combine(dir, "last-submitted-fingerprint.txt"));
        }
        catch (IOException) { }
    }

    // Path of the former per-site fingerprint file.
    private string LegacyFingerprintPath(string siteDomain) =>
        Path.Combine(_dir, $"last-submitted-fingerprint-{new string(siteDomain.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray())}.txt");

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed, and also when it contains
    /// a JSON null.
    /// </summary>
    public FinalBenchmarkReport? LoadAccumulatedReport()
    {
        try
        {
            if (File.Exists(_reportFilePath))
            {
                return JsonSerializer.Deserialize<FinalBenchmarkReport>(File.ReadAllText(_reportFilePath), JsonOptions);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Replaces the whole file with the given report; a write that fails with an I/O error leaves
    /// the previous file as it was.
    /// </summary>
    public void SaveAccumulatedReport(FinalBenchmarkReport report)
    {
        try
        {
            File.WriteAllText(_reportFilePath, JsonSerializer.Serialize(report, JsonOptions));
        }
        catch (IOException)
        {
        }
    }

    // Record of run ids already delivered to that domain, one per line - what makes submission
    // resumable across runs: only runs not listed here still need to be sent.
    public IReadOnlySet<string> LoadUploadedRunIds(string siteDomain)
    {
        try
        {
            // Lines are trimmed and blank ones dropped, and ids compare ordinally, so ids that
            // differ only in letter case count as different.
            var path = UploadedRunsPath(siteDomain);
            return File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0)
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (IOException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    public void MarkRunsUploaded(string siteDomain, IEnumerable<string> runIds)
    {
        try
        {
            // Distinct keeps each id at its first position, so re-marking an id already listed
            // does not move it towards the end.
            var all = LoadUploadedRunIds(siteDomain).Concat(runIds).Distinct(StringComparer.Ordinal);
            // Capped so the file cannot grow without bound; a run that old falls off and is simply
            // re-sent if it somehow surfaces again.
            File.WriteAllLines(UploadedRunsPath(siteDomain), all.TakeLast(500));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The domain keeps only letters, digits, hyphens and dots, so "example.com:8080" maps to a
    /// file named for "example.com8080".
    /// </summary>
    private string UploadedRunsPath(string siteDomain) =>
        Path.Combine(_dir, $"uploaded-runs-{new string(siteDomain.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray())}.txt");
}

public interface IBenchmarkSubmissionStateService
{
    FinalBenchmarkReport? LoadAccumulatedReport();
    void SaveAccumulatedReport(FinalBenchmarkReport report);
    IReadOnlySet<string> LoadUploadedRunIds(string siteDomain);
    void MarkRunsUploaded(string siteDomain, IEnumerable<string> runIds);
}
