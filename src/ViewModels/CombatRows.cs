using Avalonia.Media;
using Avalonia.Threading;
using VeldeRo.App.Services;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace VeldeRo.App.ViewModels;

/// <summary>
/// One row in the damage meter, kept alive across snapshot refreshes so the
/// bar-width property can be animated smoothly instead of snapping.
/// </summary>
public sealed partial class MeterRowVm : ObservableObject
{
    /// <summary>
    /// Id stays fixed for the row's life, while every displayed value may change between refreshes.
    /// </summary>
    public MeterRowVm(long id, string name)
    {
        Id = id;
        _name = name;
    }

    public long Id { get; }

    /// <summary>Usable bar-track width in px (bar strip minus its two 4px inset
    /// gaps: 126-4-4). Anchoring the 4px gap to BOTH edges
    /// and fixing only the width leaves per-bar slack that let bar edges
    /// jitter by up to 8px while widths animate; one constant never drifts.</summary>
    public const double BarTrackPx = 118d;

    [ObservableProperty] private string _rank = "";
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _damage = "0";
    [ObservableProperty] private string _dps = "0";
    [ObservableProperty] private string _sharePct = "0%";
    [ObservableProperty] private double _barWidth;
    // Click-to-expand spell breakdown (recent fights only; empty for live).
    public ObservableCollection<SpellRowVm> Spells { get; } = new();
    public bool HasSpells => Spells.Count > 0;
    [ObservableProperty] private string _heal = "0";
    [ObservableProperty] private string _hps = "0";
    [ObservableProperty] private string _taken = "0";
    [ObservableProperty] private bool _isSelf;
    [ObservableProperty] private bool _isExpanded;
}

public sealed partial class RecentFightRowVm : ObservableObject
{
    public RecentFightRowVm(RecentFight f)
    {
        Seq = f.Seq;
        Started = f.StartedUtc.ToLocalTime().ToString("HH:mm:ss");
        Duration = RecapTracker.FormatDuration(f.DurationSec);
        TotalDamage = f.TotalDamage.ToString("N0", CultureInfo.InvariantCulture);
        TopContributor = f.TopContributor;
        // The default label has minute precision, so two fights that start in the same local
        // minute get the same label.
        _label = "Fight " + f.StartedUtc.ToLocalTime().ToString("HH:mm");
    }
    public long Seq { get; }
    // History header 3rd column: combat START time (so the range spans from
    // fight #1's start), not the end. Date + zone kept only in the tooltip.
    public string Started { get; }
    // h:mm:ss columns.
    public string Duration { get; }
    // User-renamable (double-click); display-only, not persisted.
    [ObservableProperty] private string _label;
    public string TotalDamage { get; }
    public string TopContributor { get; }
}

public sealed partial class SavedFightRowVm : ObservableObject
{
    private readonly CombatTracker _tracker;
    private readonly bool _ready;

    public SavedFightRowVm(CombatTracker tracker, SavedFight f)
    {
        _tracker = tracker;
        Id = f.Id;
        Date = f.StartedUtc.ToLocalTime().ToString("MM-dd HH:mm");
        Duration = RecapTracker.FormatDuration(f.DurationSec);
        // An empty zone shows as "-" so the column never renders blank.
        Zone = f.Zone.Length > 0 ? f.Zone : "-";
        _label = f.Label;
        _ready = true;   // must precede the first Label assignment (OnLabelChanged guard)
    }

    public string Id { get; }
    public string Date { get; }
    public string Duration { get; }
    public string Zone { get; }

    // User-renamable; persisted through CombatTracker.RenameSavedFight.
    [ObservableProperty]
    private string _label;

    partial void OnLabelChanged(string value)
    {
        // Only renames made after the constructor has finished reach the tracker, keyed by Id, so
        // loading a saved fight never writes its own label back.
        if (_ready) _tracker.RenameSavedFight(Id, value);
    }
}

/// <summary>
/// Every value is fixed at construction, so a changed comparison needs new row objects.
/// </summary>
public sealed class DiffRowVm : ObservableObject
{
    public DiffRowVm(FightDiffRow r, bool isTotal = false)
    {
        // Invariant culture keeps the separators as commas on every locale, so 12345.4 shows as
        // "12,345".
        static string N(double v) => v.ToString("N0", CultureInfo.InvariantCulture);
        // Zero and positive values get a "+", and negatives keep the minus from N0, so 1234.6
        // shows as "+1,235" and -50 as "-50".
        static string Signed(double v) => (v >= 0 ? "+" : "") + N(v);

        Name = r.Name;
        DamageA = N(r.DamageA);
        DpsA = N(r.DpsA);
        DamageB = N(r.DamageB);
        DpsB = N(r.DpsB);
        DeltaDamage = Signed(r.DeltaDamage);
        DeltaDps = Signed(r.DeltaDps);
        IsTotal = isTotal;
    }

    public string Name { get; }
    public string DamageA { get; }
    public string DpsA { get; }
    public string DamageB { get; }
    public string DpsB { get; }
    public string DeltaDamage { get; }
    public string DeltaDps { get; }
    public bool IsTotal { get; }
}
