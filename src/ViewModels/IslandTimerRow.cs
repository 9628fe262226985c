/*
 * Turns one IslandTimer into a display row: the constructor copies its label, detail and ready
 * time and maps its kind to a word, and Tick rewrites ReadyText against the given UTC time. The
 * constructor never calls Tick, so ReadyText stays "-" until the first Tick.
 */
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// One detail row under a selected island card (crop plots, pastures, laborers, journals).
/// ReadyText counts down to ReadyAtUtc, refreshed in place by Tick.
public sealed partial class IslandTimerRow : ObservableObject
{
    public string Kind { get; }
    public string Name { get; }
    public string Detail { get; }
    public DateTime? ReadyAtUtc { get; }

    [ObservableProperty] private string _readyText = "-";

    public IslandTimerRow(IslandTimer t)
    {
        // FarmBuilding and Building share one label; any other kind shows "?".
        Kind = t.Kind switch
        {
            IslandTimerKind.Crop => "Crop",
            IslandTimerKind.Pasture => "Pasture",
            IslandTimerKind.Laborer => "Laborer",
            IslandTimerKind.FarmBuilding or IslandTimerKind.Building => "Building",
            IslandTimerKind.Journal => "Journal",
            _ => "?",
        };
        Name = t.Label;
        Detail = t.Detail;
        ReadyAtUtc = t.ReadyAtUtc;
    }

    public void Tick(DateTime nowUtc)
    {
        if (ReadyAtUtc is not { } t) { ReadyText = "-"; return; }
        var d = t - nowUtc;
        // Precision grows near the end: 1h 5m left gives "in 1h 5m", 5m 30s gives "in 5m 30s".
        ReadyText = d <= TimeSpan.Zero ? "ready"
                    : d.TotalHours >= 1 ? $"in {(int)d.TotalHours}h {d.Minutes}m"
                    : d.TotalMinutes >= 1 ? $"in {d.Minutes}m {d.Seconds}s"
                    : $"in {d.Seconds}s";
    }
}
