/*
 * Shows the map-visit history as a filtered row list that stays in step with a MapsHistory.
 * History changes and a 30-second timer both lead to Refresh. Refresh keeps the visits that match
 * the All, Pinned or Favorites mode and a case-insensitive search on name or cluster id. It then
 * reconciles Visits through RowSync, so rows that stay keep their objects. The view reports its
 * selection through UpdateSelection, and that selection drives the count text, the total travel
 * time and the route copied to the clipboard.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;

namespace VeldeRo.App.ViewModels;

/// <summary>Maps tab: the travel log with search, pinned/favourite filters, route copy and travel time.</summary>
public partial class MapsViewModel : ObservableObject
{
    private readonly MapsHistory _maps;
    private readonly ClipboardService _clipboard;
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Rows the view last reported as selected, kept in the view's order; each refresh prunes rows
    /// no longer in Visits.
    /// </summary>
    private List<MapVisitRowVm> _selected = new();
    /// <summary>
    /// 1 while a Refresh post is pending, 0 otherwise, so a burst of history changes posts a single
    /// refresh.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Always "All", "Pinned" or "Favorites", because SetFilter maps anything else to "All".
    /// </summary>
    private string _filter = "All";

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _includePortalTimes;
    [ObservableProperty] private bool _hasPortalTimes;
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private string _selectionText = "none";
    [ObservableProperty] private string _totalTravelText = "-";
    [ObservableProperty] private bool _isEmpty = true;

    public ObservableCollection<MapVisitRowVm> Visits { get; } = new();
    public bool IsFilterAll => _filter == "All";
    public bool IsFilterPinned => _filter == "Pinned";
    public bool IsFilterFavorites => _filter == "Favorites";

    public MapsViewModel(MapsHistory maps, ClipboardService clipboard)
    {
        _maps = maps;
        _clipboard = clipboard;
        // The history changes on the capture thread; refreshes are coalesced onto the UI thread.
        _maps.Changed += () =>
        {
            // Only the caller that swaps 0 to 1 posts, so three Changed events before the UI
            // thread runs still give one Refresh.
            if (Interlocked.Exchange(ref _queued, 1) == 0) Dispatcher.UIThread.Post(Refresh);
        };
        // The open entry's duration grows while you stay.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _tick.Tick += delegate { Refresh(); };
        _tick.Start();
        Refresh();
    }

    public void Refresh()
    {
        // Clearing the flag first means a change that arrives during this pass posts another
        // refresh rather than being dropped.
        Interlocked.Exchange(ref _queued, 0);
        var q = SearchText.Trim();
        var wanted = _maps.Visits.Where(v =>
            (_filter != "Pinned" || v.Pinned) && (_filter != "Favorites" || v.Favorite)
            && (q.Length == 0 || v.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || v.ClusterId.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Rows are matched by visit Id, so an existing row is updated in place, a new visit gets a
        // new row, and the row order follows the history's order.
        RowSync.Sync(Visits, wanted, r => r.Visit.Id, v => v.Id, v => new MapVisitRowVm(_maps, v), (r, v) => r.Update(v));
        IsEmpty = Visits.Count == 0;
        // Runs after the sync because the sync may have removed selected rows.
        UpdateSelectionTexts();
    }

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        _filter = filter is "Pinned" or "Favorites" ? filter : "All";
        // The three flags are computed from _filter, so their change notices have to be raised
        // here by hand.
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterPinned));
        OnPropertyChanged(nameof(IsFilterFavorites));
        Refresh();
    }

    partial void OnSearchTextChanged(string value) => Refresh();

    [RelayCommand]
    private void ClearHistory() => _maps.ClearHistory();

    [RelayCommand]
    private void RemoveVisit(MapVisit? visit)
    {
        if (visit is not null) _maps.Remove(visit.Id);
    }

    [RelayCommand]
    private async Task CopyPath()
    {
        if (_selected.Count == 0) return;
        // Portal times go into the route only when they are asked for and at least one selected
        // visit has them.
        await _clipboard.CopyAsync(MapsHistory.BuildPath(_selected.Select(r => r.Visit), IncludePortalTimes && HasPortalTimes));
    }

    public void UpdateSelection(IList? selectedItems)
    {
        // A null list counts as no selection, and items that are not map rows are dropped.
        _selected = selectedItems?.OfType<MapVisitRowVm>().ToList() ?? new();
        UpdateSelectionTexts();
    }

    private void UpdateSelectionTexts()
    {
        // Rows hidden by a new filter or search leave the selection here, so the texts below only
        // count listed rows.
        _selected.RemoveAll(r => !Visits.Contains(r));
        HasSelection = _selected.Count > 0;
        HasPortalTimes = _selected.Any(r => r.Visit.PortalMinutes is not null);
        // For example, 0 rows gives "none", 1 gives "1 map" and 3 gives "3 maps".
        SelectionText = _selected.Count switch { 0 => "none", 1 => "1 map", var n => $"{n} maps" };
        TotalTravelText = _selected.Count == 0 ? "-" : RecapTracker.FormatDuration(_maps.TravelTime(_selected.Select(r => r.Visit)).TotalSeconds);
    }
}

/// <summary>One row of the Maps list; the check boxes and portal minutes write through to the history.</summary>
public partial class MapVisitRowVm : ObservableObject
{
    private readonly MapsHistory _maps;

    public MapVisitRowVm(MapsHistory maps, MapVisit visit)
    {
        _maps = maps;
        Visit = visit;
    }

    public MapVisit Visit { get; private set; }
    public string MapName => Visit.Name;
    public string EnteredText => Visit.EnteredUtc.ToLocalTime().ToString("MM-dd HH:mm");
    public string DurationText => RecapTracker.FormatDuration(_maps.DurationOf(Visit).TotalSeconds);

    public bool IsPinned
    {
        get => Visit.Pinned;
        // Only a real change reaches the history, and the row keeps showing its old Visit until
        // Update passes it the new record.
        set { if (value != Visit.Pinned) _maps.SetPinned(Visit.Id, value); }
    }

    public bool IsFavorite
    {
        get => Visit.Favorite;
        set { if (value != Visit.Favorite) _maps.SetFavorite(Visit.Id, value); }
    }

    /// <summary>Blank clears the minutes; text that is not a whole number ≥ 0 is not applied.</summary>
    public string PortalMinutesText
    {
        get => Visit.PortalMinutes?.ToString() ?? "";
        set
        {
            // For example, "" or spaces clear the minutes, " 7 " stores 7, and "-3" or "abc" leave
            // the value as it was.
            if (string.IsNullOrWhiteSpace(value)) _maps.SetPortalMinutes(Visit.Id, null);
            else if (int.TryParse(value.Trim(), out var m) && m >= 0) _maps.SetPortalMinutes(Visit.Id, m);
        }
    }

    public void Update(MapVisit v)
    {
        Visit = v;
        // An empty property name tells bindings that every property changed, so the name, times
        // and check boxes are all read again.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>Brings a row collection in line with a source list, keeping the row objects (and so the
/// list selection) of entries that stay.</summary>
internal static class RowSync
{
    /// <summary>
    /// Reuses rows whose key appears in src, makes rows for new keys, removes the rest and then
    /// moves or inserts rows until the collection matches src's order.
    /// </summary>
    public static void Sync<TRow, TSrc, TKey>(ObservableCollection<TRow> rows, IReadOnlyList<TSrc> src,
        Func<TRow, TKey> rowKey, Func<TSrc, TKey> srcKey, Func<TSrc, TRow> make, Action<TRow, TSrc> update) where TRow : class where TKey : notnull
    {
        // ToDictionary throws if two existing rows share a key.
        var keep = rows.ToDictionary(rowKey);
        var wanted = src.Select(s =>
        {
            if (!keep.TryGetValue(srcKey(s), out var r)) return make(s);
            update(r, s);
            return r;
        }).ToList();
        // Row types are classes, so this set compares rows by reference unless the row type
        // overrides equality.
        var set = wanted.ToHashSet();
        // Removing from the end keeps the indices of the rows still to be checked valid.
        for (var i = rows.Count - 1; i >= 0; i--)
            if (!set.Contains(rows[i])) rows.RemoveAt(i);
        for (var i = 0; i < wanted.Count; i++)
        {
            // For example, rows [A, B] and wanted [B, A] give Move(1, 0) at i = 0. Rows [A, C] and
            // wanted [B, A, C] give Insert(0, B), and after that every position already matches.
            if (i < rows.Count && ReferenceEquals(rows[i], wanted[i])) continue;
            var at = rows.IndexOf(wanted[i]);
            if (at < 0) rows.Insert(i, wanted[i]);
            else if (at != i) rows.Move(at, i);
        }
    }
}
