/*
 * Keeps the user's settings as indented JSON in a GallaVia folder under local application data. The
 * constructor loads the file once into Current, and each setter changes Current and then rewrites
 * the whole file. A missing file, I/O errors and malformed JSON give default settings. I/O and
 * access errors during a save are swallowed, so the file on disk can lag behind Current.
 */
using System.IO;
using System.Text.Json;
using GallaVia.Localization;

namespace GallaVia.Services;

public sealed class AppSettingsService : IAppSettingsService
{
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettingsService()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaVia");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    public void SetLanguage(AppLanguage language)
    {
        // Any value other than English is stored as "fa".
        Current.Language = language == AppLanguage.English ? "en" : "fa";
        Save();
    }

    public void SetPawnIoNoticeDismissed(bool dismissed)
    {
        Current.PawnIoNoticeDismissed = dismissed;
        Save();
    }

    public void SetDismissedUpdateVersion(string version)
    {
        Current.DismissedUpdateVersion = version;
        Save();
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions);
                if (loaded != null)
                {
                    // Normalises whatever was stored, so a hand-edited "de" or a null becomes
                    // "fa".
                    loaded.Language = loaded.Language == "en" ? "en" : "fa";
                    return loaded;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }

        return new AppSettings();
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, JsonOptions));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>The settings that the app reads at start and changes from its screens.</summary>
public interface IAppSettingsService
{
    AppSettings Current { get; }
    void SetLanguage(AppLanguage language);
    void SetPawnIoNoticeDismissed(bool dismissed);
    void SetDismissedUpdateVersion(string version);
}
