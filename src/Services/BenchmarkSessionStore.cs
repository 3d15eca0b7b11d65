/*
 * Keeps at most one resume file per user under local application data and guards all access with
 * one lock. Save stamps the session's time and writes it through a temporary sibling file that is
 * then renamed over the real one. LoadResumable reads the file back and runs it through a chain of
 * checks. On a parse failure or any failed check, it deletes the file and returns null, so a
 * rejected session is offered only once. Clear deletes the file on demand.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>
/// The local resume file for a test run that was interrupted. It survives the PC restarting or
/// crashing, so a resumable run keeps what it already measured.
///
/// It is never trusted blindly: on load the session is checked for age, checked against the
/// allowed plans and checked for consistency. A file that fails any check is deleted.
/// </summary>
public sealed class BenchmarkSessionStore : IBenchmarkSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A resumable session older than this is abandoned rather than offered. "Restarted" means
    /// the PC or the app, not yesterday.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    private readonly string _path;
    /// <summary>
    /// Serializes Save, LoadResumable and Clear within this instance; DeleteQuietly takes no lock
    /// of its own and relies on its callers holding this one.
    /// </summary>
    private readonly object _gate = new();

    public BenchmarkSessionStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaVia");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "benchmark-session.json");
    }

    /// <summary>
    /// The caller gets either a session that passed every check or null, and in the failing cases
    /// the file is already gone; for example, a session last saved 25 hours ago fails the age check
    /// and is deleted.
    /// </summary>
    public BenchmarkSession? LoadResumable()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return null;

            BenchmarkSession? session;
            try
            {
                session = JsonSerializer.Deserialize<BenchmarkSession>(File.ReadAllText(_path), JsonOptions);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A corrupt file cannot be resumed and would otherwise make the app offer
                // garbage forever.
                DeleteQuietly();
                return null;
            }

            // The checks run top to bottom and the first failing one wins, and the null test comes
            // first so the later ones never dereference a null session.
            string? reason =
                session is null ? "empty file" :
                DateTime.UtcNow - session.TimestampUtc > MaxAge ? "older than 24 hours" :
                // The plan itself must still be one that matches what was paid for.
                !TestPlans.IsAllowedPlan(session.PaidTestType, session.PlannedModules) ? "plan doesn't match what was paid for" :
                // …and what it says was completed must lie *inside* that plan.
                session.PlannedModules.Count() != session.PlannedSteps.Count ? "unknown step in plan" :
                session.CompletedSteps.Except(session.PlannedSteps).Any() ? "completed step outside the plan" :
                !session.HasRemainingSteps ? "nothing left to run" :
                null;

            // Only whether a reason was found matters here; its text is neither returned nor
            // recorded.
            if (reason is not null)
            {
                DeleteQuietly();
                return null;
            }

            return session;
        }
    }

    /// <summary>
    /// The passed session itself is modified, so the caller sees the new timestamp afterwards.
    /// </summary>
    public void Save(BenchmarkSession session)
    {
        lock (_gate)
        {
            // Stamped on every save, so the age check counts from the latest progress.
            session.TimestampUtc = DateTime.UtcNow;

            // Write to a sibling and rename, so a crash mid-write can never leave a truncated
            // file where the resume check expects a complete one.
            var temp = _path + ".tmp";
            try
            {
                // FileMode.Create truncates any leftover temporary file from an earlier failed
                // save.
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(fs, session, JsonOptions);
                    // Forces the bytes to disk before the rename, so the renamed file already
                    // holds the full content.
                    fs.Flush(flushToDisk: true);
                }
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not being able to write the resume file must never fail the benchmark over it.
            }
        }
    }

    public void Clear()
    {
        lock (_gate) DeleteQuietly();
    }

    /// <summary>
    /// Also removes a stray temporary file, which a save that failed before its rename can leave
    /// behind.
    /// </summary>
    private void DeleteQuietly()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
            var temp = _path + ".tmp";
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort.
        }
    }
}

public interface IBenchmarkSessionStore
{
    BenchmarkSession? LoadResumable();
    void Save(BenchmarkSession session);
    void Clear();
}
