/*
 * Reads and writes AppSettings as JSON at AppPaths.Settings; Load returns AppSettings.Default when
 * the file is missing, unreadable or deserializes to null, and Save creates AppPaths.BaseDir first
 * and ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace VeldeRo.App.Services;

public static class AppSettingsStore
{
    // Older builds defaulted to a previous host; fold it onto the current default.
    const string LegacyDefaultServerUrl = "https://veldero.dallavel.example";

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Settings)) return AppSettings.Default;
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.Settings))
                              ?? AppSettings.Default;
            // Exact, case-sensitive match, so a legacy URL with a trailing slash or other
            // variation is kept as is.
            if (loaded.ServerUrl == LegacyDefaultServerUrl)
                loaded = loaded with { ServerUrl = AppSettings.DefaultServerUrl };
            return loaded;
        }
        catch { return AppSettings.Default; }
    }

    public static void Save(AppSettings s)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.Settings, JsonSerializer.Serialize(s));
        }
        catch { /* best-effort */ }
    }
}
