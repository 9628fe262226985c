namespace VeldeRo.App.Services;

/// <summary>
/// Slot map of a player island: slot positions in map-image pixels, and the world-to-map
/// transform (map = world * Scale) used to find the slot nearest a building.
/// </summary>
public sealed class IslandLayout
{
    const double Scale = 2.0;
    /// <summary>Farther than this (map pixels) from every slot is off the grid.</summary>
    const double Cutoff = 60.0;

    public string Id { get; }
    public IReadOnlyList<IslandSlot> Slots { get; }

    IslandLayout(string id, IReadOnlyList<IslandSlot> slots) { Id = id; Slots = slots; }

    public static IslandLayout PlayerStandard { get; } = new("player-standard",
    [
        new(1, 310, 150, true),
        new(2, 300, 230, true),
        new(17, 312, 510, false, 311, 567, AltCondLargeSlot: 2),
        new(18, 276, 224, false),
    ]);

    public static IslandLayout PlayerMists { get; } = new("player-mists", []);

    static readonly Dictionary<string, string> BiomeColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Forest"] = "#2E7D32", ["Highland"] = "#8D6E63", ["Swamp"] = "#556B2F", ["Mists"] = "#9FA8DA",
    };

    /// <summary>Guild islands have no layout; Mists has its own; every other player island is standard.</summary>
    public static IslandLayout? For(string? biome, bool isGuild) =>
        isGuild ? null : string.Equals(biome, "Mists", StringComparison.OrdinalIgnoreCase) ? PlayerMists : PlayerStandard;

    public int? WorldToNearestSlot(float wx, float wy, bool largeOnly)
    {
        double mx = wx * Scale, my = wy * Scale, best = Cutoff;
        int? hit = null;
        foreach (var s in Slots)
        {
            if (largeOnly && !s.IsLarge) continue;
            double d = Math.Sqrt((s.X - mx) * (s.X - mx) + (s.Y - my) * (s.Y - my));
            if (d <= best) { best = d; hit = s.Index; }
        }
        return hit;
    }

    /// <summary>The slot's drawn position: its alternate coordinates when its condition slot is occupied.</summary>
    public static (double X, double Y) EffectivePosition(IslandSlot slot, ISet<int> occupied) =>
        slot is { AltX: { } ax, AltY: { } ay }
        && ((slot.AltCondLargeSlot is { } l && occupied.Contains(l)) || (slot.AltCondSmallSlot is { } sm && occupied.Contains(sm)))
            ? (ax, ay) : (slot.X, slot.Y);

    public static string SlotLabel(int index) => $"Slot {index}";

    /// <summary>True when the game's real terrain of this biome isn't derivable (no palette entry).</summary>
    public static bool BiomeIsMasked(string? biome) => string.IsNullOrEmpty(biome) || !BiomeColors.ContainsKey(biome);

    public static string? BiomeColorFor(string? biome) => biome is not null && BiomeColors.TryGetValue(biome, out var c) ? c : null;
}
