/*
 * Holds the overlay options as a record with init-only properties. The ignored views turn null
 * arrays into empty lists and turn out-of-range or unrecognised values into their defaults, so the
 * server never sees a null list, a row count outside 1 to 50, an unknown hide mode or a blank
 * label template.
 */
using System.Text.Json.Serialization;

namespace VeldeRo.App.Services;

/// <summary>Overlay options saved in overlay.json. The [JsonIgnore] views are what the server reads,
/// normalised against old or partial JSON.</summary>
public sealed record OverlaySettings
{
    public static OverlaySettings Default { get; } = new();

    public bool Enabled { get; init; }
    public int Port { get; init; } = 17870;
    public string[] SelectedDestinyNodeIds { get; init; } = [];
    public bool DashboardAutohideZeros { get; init; }
    public int MeterRowCount { get; init; } = 8;
    public bool MeterShowHeal { get; init; }
    public string MaphideMode { get; init; } = "auto";
    public string[] MaphideSafeList { get; init; } = [];
    public string MaphideLabelTemplate { get; init; } = "{zone}";

    [JsonIgnore] public IReadOnlyList<string> Selected => SelectedDestinyNodeIds ?? [];
    /// <summary>
    /// Any count outside 1 to 50 falls back to 8: 0 or 51 gives 8, and 12 stays 12.
    /// </summary>
    [JsonIgnore] public int RowCount => MeterRowCount is >= 1 and <= 50 ? MeterRowCount : 8;
    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Always " yields "always"; null or any
    /// other text yields "auto".
    /// </summary>
    [JsonIgnore] public string SafeMode => MaphideMode?.Trim().ToLowerInvariant() is "always" or "never" ? MaphideMode.Trim().ToLowerInvariant() : "auto";
    [JsonIgnore] public IReadOnlyList<string> SafeList => MaphideSafeList ?? [];
    [JsonIgnore] public string LabelTemplate => string.IsNullOrWhiteSpace(MaphideLabelTemplate) ? "{zone}" : MaphideLabelTemplate;
}

/// <summary>The /sse/destiny frame: selected nodes in selection order.</summary>
public sealed record OverlaySnapshot(IReadOnlyList<OverlayNode> Nodes);

public sealed record OverlayNode(string Id, string Name, int Level);
