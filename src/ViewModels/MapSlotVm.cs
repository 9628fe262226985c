/*
 * Places one island slot on the map and paints it: the constructor turns the slot's coordinates
 * into map pixels and picks a tooltip, and Tick repaints fill, ring and opacity from the crop's
 * ready time.
 */
using VeldeRo.App.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// One slot of the island map, with Fill/Stroke/Opacity as ObservableProperties so the
/// 1s tick paints them in place.
public sealed partial class MapSlotVm : ObservableObject
{
    private readonly DateTime? _readyAt;

    public double Left { get; }
    public double Top { get; }
    public double Size { get; }
    public string Tip { get; }
    public bool Occupied { get; }

    [ObservableProperty] private IBrush _fill;
    [ObservableProperty] private IBrush _stroke;
    [ObservableProperty] private double _opacity;

    private static readonly IBrush EmptyFill = new SolidColorBrush(Color.Parse("#70000000"));
    private static readonly IBrush RingLight = new SolidColorBrush(Color.Parse("#FFFFFF"));
    private static readonly IBrush RingDim = new SolidColorBrush(Color.Parse("#CCFFFFFF"));

    public MapSlotVm(IslandSlot slot, double ex, double ey,
                     double cropX, double cropY, double scale,
                     bool occupied, string crop, DateTime? readyAt)
    {
        Size = slot.IsLarge ? 14 : 9;
        // Shift by the crop origin, scale, then subtract half the size to centre the dot: ex 110,
        // cropX 100, scale 2, size 9 gives Left 15.5.
        Left = (ex - cropX) * scale - Size / 2;
        Top = (ey - cropY) * scale - Size / 2;
        Occupied = occupied;
        // An occupied slot with a crop name shows the crop; otherwise the slot's own label.
        Tip = occupied && crop.Length > 0 ? crop : IslandLayout.SlotLabel(slot.Index);
        _readyAt = readyAt;
        _fill = EmptyFill;
        _stroke = RingDim;
        Tick(DateTime.UtcNow);
    }

    public void Tick(DateTime nowUtc)
    {
        // Empty slots ignore the ready time and get a dim ring at 0.8 opacity.
        if (!Occupied)
        {
            Fill = EmptyFill;
            Stroke = RingDim;
            Opacity = 0.8;
            return;
        }
        Fill = DotColors.ForCrop(_readyAt, nowUtc);
        Stroke = RingLight;
        Opacity = 1;
    }
}
