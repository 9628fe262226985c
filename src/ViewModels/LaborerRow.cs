using VeldeRo.App.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// One laborer in the Island tab's detail list, for the selected island. A laborer's timer is its
/// JOB timer, not crop growth: on a job (green) counts down to ReadyAt,
/// then "Loot ready" (gold). At home (grey) plainly says "Home" - its ReadyAt may still be set
/// but means nothing while idle, so it must not be shown as a live countdown.
public sealed partial class LaborerRow : ObservableObject
{
    private readonly DateTime? _readyAt;
    private readonly bool _hasJob;

    public string Name { get; }
    public string Tier { get; }
    public bool HasTier => !string.IsNullOrEmpty(Tier);

    /// One word under the name: Loot ready / On job / Home (set live by the 1s tick).
    [ObservableProperty] private string _state = "";
    /// Same traffic-light palette as the crop plots, so a card, a plot dot and a row all agree.
    [ObservableProperty] private IBrush _stateBrush = DotColors.Home;
    /// Live job countdown ("returns in 4m"); empty when idle or past the point of counting down.
    [ObservableProperty] private string _readyText = "";

    public LaborerRow(IslandTimer t)
    {
        Name = t.Label;
        Tier = t.Tier;
        _readyAt = t.ReadyAtUtc;
        _hasJob = t.HasActiveJob;
        // Set State, brush and text now so the row isn't blank before the first tick.
        Tick(DateTime.UtcNow);
    }

    public void Tick(DateTime nowUtc)
    {
        // Without an active job the laborer is always Home, even if a ready time is still set.
        var state = _hasJob ? IslandTimersFeed.DotState(_readyAt, nowUtc) : "home";
        State = state switch
        {
            "loot_ready" => "Loot ready",
            "on_job" => "On job",
            _ => "Home",
        };
        // Same mapping as DotColors.For, repeated here because of the home override above.
        StateBrush = state switch
        {
            "loot_ready" => DotColors.Ready,
            "on_job" => DotColors.Growing,
            _ => DotColors.Home,
        };
        // Counts down only while on a job and before ReadyAt. After that the text is empty and
        // State shows "Loot ready".
        if (_readyAt is { } r && _hasJob && r > nowUtc)
        {
            var d = r - nowUtc;
            // E.g. 75m left gives "returns in 1h 15m"; under an hour, 30s gives "returns in 0m".
            ReadyText = d.TotalHours >= 1
                ? $"returns in {(int)d.TotalHours}h {d.Minutes}m"
                : $"returns in {d.Minutes}m";
        }
        else ReadyText = "";
    }
}
