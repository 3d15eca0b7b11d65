/*
 * Keeps per-app external benchmark settings as indented JSON. The constructor creates the app-data
 * folder and loads the file once into an in-memory object. Each setter changes that object and
 * rewrites the whole file, and Get hands out the live per-app object from AppSettingsFor. Load
 * falls back to fresh defaults when the file is missing, unreadable or malformed, or deserializes
 * to null, and it folds legacy Geekbench 6 data into Geekbench 7 first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using GallaVia.Models;

namespace GallaVia.Services
{
    /// <summary>
    /// Keeps each external benchmark's .exe path, most recent score and pending result pages in
    /// %LocalAppData%\GallaVia\external-benchmarks.json.
    /// </summary>
    public sealed class ExternalBenchmarkSettingsService : IExternalBenchmarkSettingsService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        private readonly string _filePath;
        private readonly ExternalBenchmarkSettings _settings;

        public ExternalBenchmarkSettingsService()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GallaVia");
            Directory.CreateDirectory(root);
            _filePath = Path.Combine(root, "external-benchmarks.json");
            _settings = Load();
        }

        /// <summary>
        /// Returns the live reference-type object held in _settings, so changes made through it
        /// stay in memory and reach disk only when a later setter calls Save.
        /// </summary>
        public ExternalBenchmarkAppSettings Get(ExternalBenchmarkApp app)
        {
            return AppSettingsFor(app);
        }

        public void SetExePath(ExternalBenchmarkApp app, string? exePath)
        {
            AppSettingsFor(app).ExePath = exePath;
            Save();
        }

        public void SetResult(ExternalBenchmarkApp app, ExternalBenchmarkResult result)
        {
            AppSettingsFor(app).LastResult = result;
            Save();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any enum value outside the three mapped apps,
        /// including values cast from integers.
        /// </summary>
        private ExternalBenchmarkAppSettings AppSettingsFor(ExternalBenchmarkApp app)
        {
            return app switch
            {
                ExternalBenchmarkApp.Geekbench7 => _settings.Geekbench7,
                ExternalBenchmarkApp.Cinebench2024 => _settings.Cinebench2024,
                ExternalBenchmarkApp.Cinebench2026 => _settings.Cinebench2026,
                _ => throw new ArgumentOutOfRangeException(nameof(app))
            };
        }

        private ExternalBenchmarkSettings Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var loaded = JsonSerializer.Deserialize<ExternalBenchmarkSettings>(File.ReadAllText(_filePath), JsonOptions);
                    if (loaded != null)
                    {
                        MigrateLegacyGeekbench(loaded);
                        return loaded;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }

            // Reached for a missing file, a JSON "null" document, or an IOException or
            // JsonException while reading.
            return new ExternalBenchmarkSettings();
        }

        public void AddPendingResult(ExternalBenchmarkApp app, PendingGeekbenchResult pending)
        {
            var pendings = AppSettingsFor(app).PendingResults;
            // The duplicate check ignores URL case, so adding an already pending page does nothing
            // and does not rewrite the file.
            if (pendings.Any(p => string.Equals(p.Url, pending.Url, StringComparison.OrdinalIgnoreCase))) return;
            pendings.Add(pending);
            Save();
        }

        public void RemovePendingResult(ExternalBenchmarkApp app, string url)
        {
            var pendings = AppSettingsFor(app).PendingResults;
            // Removes every case-insensitive match, and the file is rewritten only when at least
            // one entry went.
            if (pendings.RemoveAll(p => string.Equals(p.Url, url, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }

        /// <summary>
        /// Folds a settings file written for the retired Geekbench 6 support into Geekbench 7:
        /// adopts its path/score when Geekbench 7 has none, drops the rest of the legacy entry and
        /// repoints the path at a sibling geekbench-cli.exe when one is found.
        /// </summary>
        private static void MigrateLegacyGeekbench(ExternalBenchmarkSettings settings)
        {
            var legacy = settings.LegacyGeekbench6;
            if (legacy == null) return;

            // ??= keeps any Geekbench 7 value already present: with both a Geekbench 7 and a
            // Geekbench 6 path set, the Geekbench 7 path wins and the old one is dropped.
            settings.Geekbench7.ExePath ??= legacy.ExePath;
            settings.Geekbench7.LastResult ??= legacy.LastResult;
            settings.LegacyGeekbench6 = null;

            // Migrated values live only in memory until the next setter triggers Save.
            if (settings.Geekbench7.ExePath != null
                && ExternalBenchmarkService.TryFindGeekbenchCliSibling(settings.Geekbench7.ExePath, out var cli))
                settings.Geekbench7.ExePath = cli;
        }

        private void Save()
        {
            try
            {
                // Serializes the whole settings object on every change; an IOException leaves the
                // previous file in place and is ignored.
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_settings, JsonOptions));
            }
            catch (IOException) { }
        }
    }

    public interface IExternalBenchmarkSettingsService
    {
        ExternalBenchmarkAppSettings Get(ExternalBenchmarkApp app);
        void SetExePath(ExternalBenchmarkApp app, string? exePath);
        void SetResult(ExternalBenchmarkApp app, ExternalBenchmarkResult result);
        void AddPendingResult(ExternalBenchmarkApp app, PendingGeekbenchResult pending);
        void RemovePendingResult(ExternalBenchmarkApp app, string url);
    }
}
