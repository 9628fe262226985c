using VeldeRo.App.Services;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// One island in the Island tab's header list: a search result or a username's holdings.
/// Non-observable fields are set once in the constructor;
/// StatusText/SecondaryText/IsSelected are [ObservableProperty] so the 1s ticker's Tick can
/// update the countdown/marker without rebuilding the whole list (and without the stale-marker
/// bug where clicking A left B's star).
public sealed partial class IslandSummaryRow : ObservableObject
{
    /// <summary>
    /// Observable so moving the selection updates the marker on existing rows instead of rebuilding
    /// the list.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public string InstanceGuid { get; }
    public string DisplayName { get; }
    public string? Owner { get; }
    public bool HasOwner => !string.IsNullOrWhiteSpace(Owner);
    public string? Biome { get; }
    public bool IsGuild { get; }
    public bool HasBiome => !string.IsNullOrWhiteSpace(Biome);
    public string BiomeChip { get; }          // "Temperate · Guild" (kind marker for chip fallback)
    public Bitmap? BiomeIcon { get; }         // semi-transparent .aop material icon; null -> chip fallback
    public IBrush BiomeColor { get; }  // the biome's own palette tint (transparent when masked)
    public bool BiomeMasked { get; }   // the game's real terrain isn't derivable
    public bool HasBiomeIcon => BiomeIcon is not null;
    public bool ShowChip => HasBiome && !HasBiomeIcon;
    public bool Tracked { get; }
    public bool IsSessionOnly => !Tracked;
    public DateTime? NextReadyUtc { get; }
    public DateTime? NextReady2Utc { get; }
    public int LaterReadyCount { get; }
    public int ReadyCount { get; }
    public int GrowingCount { get; }
    public string LastVisited { get; }

    public string Counts => ReadyCount > 0 ? $"{ReadyCount} ready to collect" : "";
    public bool HasReady => ReadyCount > 0;

    // Live text the 1s ticker rewrites in place. Concatenated from separate bindings (not one
    // format string) so SecondaryText is the whole "then N more ready" chain - with a third
    // ready time the rest becomes one count.
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _secondaryText = "";

    public IslandSummaryRow(IslandSummary s, Bitmap? biomeIcon = null)
    {
        InstanceGuid = s.InstanceGuid;
        DisplayName = s.DisplayName;
        Owner = s.Owner;
        Biome = s.Biome;
        IsGuild = s.IsGuild;
        BiomeIcon = biomeIcon;
        BiomeMasked = IslandLayout.BiomeIsMasked(s.Biome);
        // The tint only goes with an icon; without an icon, or with no palette colour, BiomeColor
        // is left null.
        if (biomeIcon is not null)
        {
            var bc = IslandLayout.BiomeColorFor(s.Biome);
            if (bc is not null) BiomeColor = new SolidColorBrush(Color.Parse(bc));
        }
        // An empty or null biome gives an empty chip, never a bare " · Guild".
        BiomeChip = s.Biome is { Length: 0 } ? "" :
            s.Biome is { } b ? (s.IsGuild ? $"{b} · Guild" : b) : "";
        Tracked = s.Tracked;
        NextReadyUtc = s.NextReadyUtc;
        NextReady2Utc = s.NextReady2Utc;
        LaterReadyCount = s.LaterReadyCount;
        ReadyCount = s.ReadyCount;
        GrowingCount = s.GrowingCount;
        // Local time with month-day only; the year is not shown.
        LastVisited = "visited " + s.LastVisitedUtc.ToLocalTime().ToString("MM-dd HH:mm");
        // Fill the countdown text now so the row isn't blank until the ticker's first tick.
        Tick(DateTime.UtcNow);
    }

    public void Tick(DateTime nowUtc)
    {
        // With no first ready time, any later times are ignored and the secondary line is cleared.
        if (NextReadyUtc is not { } ready) { StatusText = "Not planted"; SecondaryText = ""; return; }

        var d = ready - nowUtc;
        // (int)TotalHours truncates and may exceed 24: 26h 5m left gives "First ready in 26h 5m".
        // Under an hour shows minutes only, so 40s left reads "First ready in 0m".
        StatusText = d <= TimeSpan.Zero ? "Ready for collection"
                   : d.TotalHours >= 1 ? $"First ready in {(int)d.TotalHours}h {d.Minutes}m"
                   : $"First ready in {d.Minutes}m";

        if (NextReady2Utc is { } ready2)
        {
            // Fold every later time into one count: LaterReadyCount is the distinct ready-time
            // groups after the first, and ready2 is the EARLIEST of them (planted times cluster,
            // e.g. two 43m + one 44m = 2).
            var d2 = ready2 - nowUtc;
            var eta = d2 <= TimeSpan.Zero ? "now"
                    : d2.TotalHours >= 1 ? $"in {(int)d2.TotalHours}h {d2.Minutes}m"
                    : $"in {d2.Minutes}m";
            // E.g. three later groups, earliest 43m away: "then 3 more ready in 43m". A past
            // ready2 reads "now".
            SecondaryText = $"then {LaterReadyCount} more ready {eta}";
        }
        else SecondaryText = "";
    }
}
