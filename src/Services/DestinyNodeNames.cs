using System.Globalization;

namespace VeldeRo.App.Services;

/// <summary>Readable name for a destiny node id: "COMBAT_AXES_GREAT" → "Combat Axes Great".</summary>
public sealed class DestinyNodeNames
{
    public static DestinyNodeNames Shared { get; } = new();

    public string Resolve(string id) =>
        string.Join(' ', id.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(w.ToLowerInvariant())));
}
