using VeldeRo.App.Services;
using Avalonia.Media;

namespace VeldeRo.App.ViewModels;

// Shared traffic-light brushes for the Island tab: the selected-plot card, the plot-overview
// cards and the .veldero island map all colour things the same way.
internal static class DotColors
{
    /// <summary>
    /// Also the fallback for any DotState value other than "loot_ready" or "on_job".
    /// </summary>
    public static readonly IBrush Home = new SolidColorBrush(Color.Parse("#757575"));
    public static readonly IBrush Growing = new SolidColorBrush(Color.Parse("#4CAF50"));
    public static readonly IBrush Ready = new SolidColorBrush(Color.Parse("#FFBE32"));
    /// <summary>
    /// Used only by ForCrop, for an occupied crop tile whose ready time is still null.
    /// </summary>
    public static readonly IBrush GrowingUnknown = new SolidColorBrush(Color.Parse("#8A9A6B"));
    /// <summary>
    /// Marks focus only, never a state, so a focused tile keeps its green or gold fill under the
    /// ring.
    /// </summary>
    public static readonly IBrush FocusRing = new SolidColorBrush(Color.Parse("#ff8a1e")); // light orange

    /// Traffic-light colour for a thing with a known ready time: ready to loot -> gold, growing
    /// or out on a job -> green, otherwise home -> grey. Matches the plot-grid dots
    /// (IslandTimersFeed.DotState), so a card and its dot always agree.
    public static IBrush For(DateTime? readyAtUtc, DateTime nowUtc) => IslandTimersFeed.DotState(readyAtUtc, nowUtc) switch
    {
        "loot_ready" => Ready,
        "on_job" => Growing,
        _ => Home,
    };

    /// The same, but for a crop tile whose growth timer might not have been reported yet: an
    /// occupied tile with no ready time is still a growing crop, so it goes GrowingUnknown instead of
    /// grey. Used by the plot-overview cards and the .veldero map.
    public static IBrush ForCrop(DateTime? readyAtUtc, DateTime nowUtc) =>
        readyAtUtc is { } r ? For(r, nowUtc) : GrowingUnknown;
}
