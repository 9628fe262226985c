/*
 * Stores the island cockpit display settings as JSON in the app base directory. Load falls back to
 * Default when the file is missing or unreadable, and Save writes the current record and ignores
 * failures.
 */
using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>Anzeige-Einstellungen des Insel-Cockpits.</summary>
public sealed record IslandPrefs(
    IslandSortMode Sort = IslandSortMode.Ready,
    bool ShowMap = true,
    bool ShowBiomeIcons = true,
    bool ShowLaborersOnMap = true,
    bool ShowUntracked = true)
{
    public static readonly IslandPrefs Default = new(IslandSortMode.Ready, true, true, true, true);

    public static IslandPrefs Load()
    {
        try
        {
            string file = Path.Combine(AppPaths.BaseDir, "island-prefs.json");
            if (!File.Exists(file)) return Default;
            // A file holding the JSON literal null deserializes to null, which also yields
            // Default.
            return JsonSerializer.Deserialize<IslandPrefs>(File.ReadAllText(file)) ?? Default;
        }
        catch
        {
            return Default;
        }
    }

    public void Save()
    {
        try
        {
            // Creates the folder first so the write succeeds on first run.
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(
                Path.Combine(AppPaths.BaseDir, "island-prefs.json"),
                JsonSerializer.Serialize(this));
        }
        catch
        {
            /* Anzeige-Einstellung — Best effort. */
        }
    }
}
