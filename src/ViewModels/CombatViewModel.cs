/*
 * Drives the combat screen from a one-second timer that pulls a snapshot from the tracker for the
 * current scope and copies it into display strings and row view models. Live rows are reconciled
 * by actor id, so existing row objects keep their expansion state and spell lists across ticks.
 * Recent fights are rebuilt only when their sequence numbers change. Saved fights are reloaded
 * from the tracker after a save or a removal, and selecting exactly two of them builds a diff
 * table plus tab-separated text for the clipboard.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;

namespace VeldeRo.App.ViewModels;

/// <summary>
/// The Combat screen: live meter (polled from the tracker once a second), recent and saved
/// fights, a two-fight diff and the fight share.
/// </summary>
public sealed partial class CombatViewModel : ObservableObject
{
    private readonly CombatTracker _tracker;
    private readonly PartyRoster _roster;
    private readonly ApiClient _api;
    private readonly ClipboardService _clipboard;
    private readonly ToastService _toast;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Party scope by default; SetScope switches it, and every later snapshot uses it.
    /// </summary>
    private CombatScope _scope = CombatScope.Party;
    /// <summary>
    /// Set by the last successful share and never cleared, so the status line keeps showing that
    /// link.
    /// </summary>
    private string? _shareUrl;
    /// <summary>
    /// Text that CopyDiff puts on the clipboard; it is rebuilt or emptied on each selection change.
    /// </summary>
    private string _diffText = "";

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _stateText = "idle";
    [ObservableProperty] private bool _inCombat;
    [ObservableProperty] private string _fightElapsed = RecapTracker.FormatDuration(0);
    [ObservableProperty] private string _totalDamage = "0";
    [ObservableProperty] private string _totalHeal = "0";
    [ObservableProperty] private string _totalTaken = "0";
    [ObservableProperty] private string _burstDps = "0";
    [ObservableProperty] private bool _isLiveView = true;
    [ObservableProperty] private bool _isFightsView;
    [ObservableProperty] private bool _isSelfScope;
    [ObservableProperty] private bool _isPartyScope = true;
    [ObservableProperty] private bool _showSelfUnknownWarning;
    [ObservableProperty] private bool _showNoPartyNote;
    [ObservableProperty] private bool _hasRows;
    [ObservableProperty] private bool _hasRecentFights;
    [ObservableProperty] private bool _hasSavedFights;
    [ObservableProperty] private bool _hasDiff;
    [ObservableProperty] private string _diffLabelA = "";
    [ObservableProperty] private string _diffLabelB = "";

    public ObservableCollection<MeterRowVm> Rows { get; } = new();
    public ObservableCollection<RecentFightRowVm> RecentFights { get; } = new();
    public ObservableCollection<SavedFightRowVm> SavedFights { get; } = new();
    public ObservableCollection<DiffRowVm> DiffRows { get; } = new();

    public CombatViewModel(CombatTracker tracker, PartyRoster roster, ApiClient api, ClipboardService clipboard, ToastService toast)
    {
        _tracker = tracker;
        _roster = roster;
        _api = api;
        _clipboard = clipboard;
        _toast = toast;
        // Saved fights load first, then Refresh fills the live meter and the recent list, so the
        // screen is populated before the first tick.
        RefreshSaved();
        Refresh();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += delegate { Refresh(); };
        _timer.Start();
    }

    private static string N(double v) => v.ToString("N0", CultureInfo.InvariantCulture);

    internal void Refresh()
    {
        var snap = _tracker.Snapshot(_scope);
        InCombat = snap.Fighting;
        StateText = snap.Fighting ? "in combat" : snap.HasFight ? "ended" : "idle";
        FightElapsed = RecapTracker.FormatDuration(snap.ElapsedSeconds);
        TotalDamage = N(snap.TotalDamage);
        TotalHeal = N(snap.TotalHeal);
        TotalTaken = N(snap.TotalTaken);
        // Burst5sDamage divided by 5; for example, 12,500 shows as 2,500.
        BurstDps = N(snap.Burst5sDamage / 5);
        ShowSelfUnknownWarning = !snap.LocalKnown;
        // The note shows only in party scope while the roster is empty.
        ShowNoPartyNote = _scope == CombatScope.Party && _roster.Count == 0;
        StatusText = $"{_scope} scope · {snap.Rows.Count} actor(s) · {snap.FinishedFightCount} fight(s) finished"
            + (_shareUrl != null ? " · shared: " + _shareUrl : "");
        SyncRows(snap);
        SyncRecent();
    }

    private void SyncRows(CombatSnapshot snap)
    {
        // Existing row objects keyed by actor id, so an actor that stays in the snapshot reuses
        // its row and keeps its expansion state and spells.
        var byId = Rows.ToDictionary(r => r.Id);
        var wanted = new List<MeterRowVm>();
        for (var i = 0; i < snap.Rows.Count; i++)
        {
            var r = snap.Rows[i];
            if (!byId.TryGetValue(r.Id, out var vm)) vm = new MeterRowVm(r.Id, r.Name);
            vm.Rank = (i + 1).ToString(CultureInfo.InvariantCulture);
            vm.Name = r.Name;
            vm.Damage = N(r.Damage);
            // A "~" prefix marks rates whose combat time was not measured, for example "~1,234".
            vm.Dps = (r.CombatTimeMeasured ? "" : "~") + N(r.Dps);
            vm.SharePct = (r.ShareOfTotal * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
            // The bar length is the actor's share of the top actor times the track width; a share
            // of 0.5 fills half the track.
            vm.BarWidth = r.ShareOfTop * MeterRowVm.BarTrackPx;
            vm.Heal = N(r.Heal);
            vm.Hps = (r.CombatTimeMeasured ? "" : "~") + N(r.Hps);
            vm.Taken = N(r.TakenDamage);
            vm.IsSelf = r.Id == _tracker.LocalPlayerId;
            // The spell breakdown is filled once the fight has ended; a live fight shows none.
            if (snap.Fighting) { vm.Spells.Clear(); vm.IsExpanded = false; }
            else if (vm.Spells.Count == 0)
                foreach (var s in r.Spells)
                {
                    // Spells are added only while the list is empty, which makes it the first
                    // refresh after the fight ends; each icon loads in the background without
                    // being awaited.
                    var srow = new SpellRowVm(s);
                    vm.Spells.Add(srow);
                    _ = srow.LoadIconAsync();
                }
            wanted.Add(vm);
        }
        // Runs backwards so that removing at i does not shift rows not yet checked.
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!wanted.Contains(Rows[i])) Rows.RemoveAt(i);
        // Each wanted row is then inserted or moved to its rank; after step i the first i+1 rows
        // match wanted, so Rows ends in snapshot order without being rebuilt.
        for (var i = 0; i < wanted.Count; i++)
        {
            var at = Rows.IndexOf(wanted[i]);
            if (at < 0) Rows.Insert(i, wanted[i]);
            else if (at != i) Rows.Move(at, i);
        }
        HasRows = Rows.Count > 0;
    }

    private void SyncRecent()
    {
        var recent = _tracker.RecentFights;
        // Skips the rebuild when the tracker lists the same fights in the same order.
        if (recent.Select(f => f.Seq).SequenceEqual(RecentFights.Select(r => r.Seq))) return;
        // Rows already shown keep their edited label.
        var old = RecentFights.ToDictionary(r => r.Seq);
        RecentFights.Clear();
        // A fight already shown reuses its row object and keeps any edited label; new fights get
        // fresh rows.
        foreach (var f in recent) RecentFights.Add(old.TryGetValue(f.Seq, out var vm) ? vm : new RecentFightRowVm(f));
        HasRecentFights = RecentFights.Count > 0;
    }

    private void RefreshSaved()
    {
        SavedFights.Clear();
        foreach (var f in _tracker.SavedFights) SavedFights.Add(new SavedFightRowVm(_tracker, f));
        HasSavedFights = SavedFights.Count > 0;
        // Passing null clears the diff, because any selection referred to rows that were just
        // replaced.
        UpdateSavedSelection(null);
    }

    [RelayCommand]
    private void ShowLive() => (IsLiveView, IsFightsView) = (true, false);

    [RelayCommand]
    private void ShowFights() => (IsLiveView, IsFightsView) = (false, true);

    [RelayCommand]
    private void SetScope(string? scope)
    {
        // Any value other than "Self", including null, selects party scope.
        _scope = scope == "Self" ? CombatScope.Self : CombatScope.Party;
        (IsSelfScope, IsPartyScope) = (_scope == CombatScope.Self, _scope == CombatScope.Party);
        Refresh();
    }

    [RelayCommand]
    private void Reset()
    {
        _tracker.Reset();
        Refresh();
    }

    [RelayCommand]
    private void SaveFightName(RecentFightRowVm? row)
    {
        // Nothing is refreshed or announced when the tracker returns null for the save.
        if (row == null || _tracker.SaveFight(row.Seq, row.Label) == null) return;
        RefreshSaved();
        _toast.Info("Fight saved", row.Label);
    }

    [RelayCommand]
    private void Remove(string? id)
    {
        if (id == null) return;
        _tracker.RemoveSavedFight(id);
        RefreshSaved();
    }

    [RelayCommand]
    private async Task Share(string? id)
    {
        // An id that matches no saved fight, including null, does nothing.
        if (_tracker.SavedFights.FirstOrDefault(f => f.Id == id) is not { } f) return;
        var res = await _api.ShareFightAsync(ApiClient.BuildFightSharePayload(f));
        // Both the call result and the server's own Ok flag must succeed; when the result carries
        // no error text, a generic message is shown.
        if (!res.Ok || res.Value is not { Ok: true } v)
        {
            _toast.Error("Share fight", res.Error ?? "the server did not accept the fight");
            return;
        }
        _shareUrl = v.Url;
        await _clipboard.CopyAsync(v.Url);
        _toast.Info("Fight shared - link copied", v.Url);
        Refresh();
    }

    /// <summary>Called by the view with the saved list's selection; exactly two selected fights give a diff.</summary>
    public void UpdateSavedSelection(IList? selectedItems)
    {
        // A null selection gives no ids, so the diff is cleared.
        var ids = selectedItems?.OfType<SavedFightRowVm>().Select(r => r.Id).ToList() ?? [];
        // Sorted by start time, so A is always the earlier fight and B the later, whatever order
        // they were selected in.
        var fights = _tracker.SavedFights.Where(f => ids.Contains(f.Id)).OrderBy(f => f.StartedUtc).ToList();
        DiffRows.Clear();
        HasDiff = fights.Count == 2;
        if (!HasDiff)
        {
            DiffLabelA = DiffLabelB = _diffText = "";
            return;
        }
        var (rows, total) = CombatTracker.Diff(fights[0], fights[1]);
        foreach (var r in rows) DiffRows.Add(new DiffRowVm(r));
        // The total row goes after all per-actor rows.
        DiffRows.Add(new DiffRowVm(total, isTotal: true));
        static string Label(string tag, SavedFight f) =>
            $"{tag}: {f.Label} · {f.StartedUtc.ToLocalTime():MM-dd HH:mm} · {RecapTracker.FormatDuration(f.DurationSec)}";
        DiffLabelA = Label("A", fights[0]);
        DiffLabelB = Label("B", fights[1]);
        // Two label lines and a header, followed by one tab-separated line per diff row, including
        // the total, using the strings the row view models hold.
        var sb = new StringBuilder().AppendLine(DiffLabelA).AppendLine(DiffLabelB)
            .Append("Actor\tA DMG\tA DPS\tB DMG\tB DPS\td DMG\td DPS");
        foreach (var r in DiffRows)
            sb.Append('\n').Append(string.Join('\t', r.Name, r.DamageA, r.DpsA, r.DamageB, r.DpsB, r.DeltaDamage, r.DeltaDps));
        _diffText = sb.ToString();
    }

    [RelayCommand]
    private async Task CopyDiff()
    {
        if (!HasDiff) return;
        await _clipboard.CopyAsync(_diffText);
        _toast.Info("Copied", "fight diff");
    }
}
