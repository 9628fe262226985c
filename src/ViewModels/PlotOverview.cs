using VeldeRo.App.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// One dot of a plot card: a crop tile, coloured by its ready time the same way the island map
/// is (grey home / green growing / gold loot-ready), with an orange ring when it's focused.
/// A focused tile stays lit green/gold and the ring sets it apart.
public sealed partial class PlotDot : ObservableObject
{
    public DateTime? ReadyAtUtc { get; }
    public bool Focused { get; }

    /// Transparent when unfocused.
    public IBrush Ring => Focused ? DotColors.FocusRing : Brushes.Transparent;
    /// 2 when focused, 0 otherwise.
    public double RingThickness => Focused ? 2 : 0;

    [ObservableProperty] private IBrush _fill = DotColors.GrowingUnknown;

    public PlotDot(DateTime? readyAtUtc, bool focused)
    {
        ReadyAtUtc = readyAtUtc;
        Focused = focused;
    }

    /// <summary>
    /// Fill stays GrowingUnknown until the first Tick; PlotCardRow ticks its dots in its
    /// constructor.
    /// </summary>
    public void Tick(DateTime nowUtc) => Fill = DotColors.ForCrop(ReadyAtUtc, nowUtc);
}

/// One plot of the Plot overview tab: a grid of dots (one per crop tile, same colours as the
/// island map) with the tile count, the number of focused tiles and a live countdown to the
/// soonest ready tile.
public sealed partial class PlotCardRow : ObservableObject
{
    /// <summary>
    /// Caps only the dots drawn. Count, FocusedNote and the soonest time still use every tile.
    /// </summary>
    private const int MaxDots = 45;
    private readonly DateTime? _soonest;

    public string Header { get; }
    public string Crop { get; }
    public string Count { get; }
    public IReadOnlyList<PlotDot> Dots { get; }
    public string FocusedNote { get; }   // e.g. "8 focused"
    public bool HasFocusedNote => FocusedNote.Length > 0;

    /// Optional last-harvest note (e.g. "Last harvest 7m ago"); empty when not given.
    public string LastHarvest { get; }
    public bool HasLastHarvest => LastHarvest.Length > 0;

    [ObservableProperty] private string _readyText = "-";

    public PlotCardRow(
        string header,
        string crop,
        IReadOnlyList<IslandTimer> tiles,
        string lastHarvest = "")
    {
        Header = header;
        Crop = crop;
        // Singular only for exactly one tile; zero tiles reads "0 tiles".
        Count = tiles.Count == 1 ? "1 tile" : $"{tiles.Count} tiles";
        Dots = tiles.Take(MaxDots)
            .Select(t => new PlotDot(t.ReadyAtUtc, t.Focused))
            .ToList();
        var focused = tiles.Count(t => t.Focused);
        FocusedNote = focused > 0 ? $"{focused} focused" : "";
        LastHarvest = lastHarvest;
        // Tiles without a ready time are skipped. If none has one, or there are no tiles, this is
        // null and the card reads "growing".
        _soonest = tiles.Select(t => t.ReadyAtUtc).Where(r => r is not null).Min();
        Tick(DateTime.UtcNow);
    }

    public void Tick(DateTime nowUtc)
    {
        // Dots tick before the early return, so they recolour even when no tile has a ready time.
        foreach (var d in Dots) d.Tick(nowUtc);
        if (_soonest is not { } r) { ReadyText = "growing"; return; }
        var t = r - nowUtc;
        // E.g. 1h 5m left gives "1h 5m"; under an hour it is minutes only, so 30s gives "0m".
        ReadyText = t <= TimeSpan.Zero ? "ready"
            : t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" : $"{t.Minutes}m";
    }
}
