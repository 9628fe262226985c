/*
 * Reads and writes overlay settings as JSON at AppPaths.Overlay. Loading falls back to
 * OverlaySettings.Default when the file is missing, when deserialization yields null, or when any
 * exception is thrown. Saving silently swallows failures.
 */
using System.Text.Json;

namespace VeldeRo.App.Services;

public static class OverlaySettingsStore
{
    public static OverlaySettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Overlay)) return OverlaySettings.Default;
            // A file containing the JSON literal null deserializes to null, so it also falls back
            // to the defaults.
            return JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(AppPaths.Overlay)) ?? OverlaySettings.Default;
        }
        catch { return OverlaySettings.Default; }
    }

    public static void Save(OverlaySettings s)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.Overlay, JsonSerializer.Serialize(s));
        }
        catch { /* best-effort */ }
    }
}
