/*
 * Shows the player-sightings log as a row list, newest last-seen first, filtered by a search and
 * by an All, Today or Guild range. Log changes are coalesced onto the UI thread, and a 30-second
 * timer refreshes so the relative "last seen" texts stay current. Each Refresh uses one timestamp
 * for filtering and for every row, and reconciles Rows by player name through RowSync. The
 * selection the view reports controls the copy command.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;

namespace VeldeRo.App.ViewModels;

/// <summary>Players tab: the sightings log, newest first, with search, today/guild filters and copy.</summary>
public partial class PlayersViewModel : ObservableObject
{
    private readonly PlayerLog _log;
    private readonly ClipboardService _clipboard;
    private readonly DispatcherTimer _tick;
    private List<PlayerRowVm> _selected = new();
    /// <summary>
    /// 1 while a posted Refresh is pending, so many log changes queue a single refresh.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Always "All", "Today" or "Guild", because SetRange maps anything else to "All".
    /// </summary>
    private string _range = "All";

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _logDisabled;
    [ObservableProperty] private bool _hasNoPlayers;
    [ObservableProperty] private bool _hasAnySelection;

    public ObservableCollection<PlayerRowVm> Rows { get; } = new();
    public bool IsRangeAll => _range == "All";
    public bool IsRangeToday => _range == "Today";
    public bool IsRangeGuild => _range == "Guild";

    public PlayersViewModel(PlayerLog log, ClipboardService clipboard)
    {
        _log = log;
        _clipboard = clipboard;
        // Sightings arrive on the capture thread; refreshes are coalesced onto the UI thread.
        _log.Changed += () =>
        {
            if (Interlocked.Exchange(ref _queued, 1) == 0) Dispatcher.UIThread.Post(Refresh);
        };
        // Keeps the relative "last seen" ages current.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _tick.Tick += delegate { Refresh(); };
        _tick.Start();
        Refresh();
    }

    public void Refresh()
    {
        // Cleared first so a change that arrives during this refresh queues another pass.
        Interlocked.Exchange(ref _queued, 0);
        // One timestamp serves both the Today test and every row's age, so the two cannot disagree
        // within one refresh.
        var now = DateTime.UtcNow;
        var all = _log.Players;
        var wanted = all.Where(p => PlayerLog.Matches(p, SearchText)
                                    && (_range != "Today" || PlayerLog.SeenToday(p, now))
                                    && (_range != "Guild" || PlayerLog.HasGuild(p)))
            .OrderByDescending(p => p.LastSeenUtc).ToList();
        // Rows are keyed by player name, so a player seen again keeps its row object and its place
        // in the selection.
        RowSync.Sync(Rows, wanted, r => r.Name, p => p.Name, p => new PlayerRowVm(p, now), (r, p) => r.Update(p, now));
        LogDisabled = !_log.Enabled;
        // The "no players" state is shown only while the log is enabled, so a disabled log is not
        // reported as empty.
        HasNoPlayers = !LogDisabled && Rows.Count == 0;
        // For example, 4 rows out of 10 logged players give "4 of 10 players", and an unfiltered
        // list gives "10 players".
        Summary = Rows.Count == all.Count ? $"{all.Count} players" : $"{Rows.Count} of {all.Count} players";
        // Rows filtered out of the list also leave the selection.
        _selected.RemoveAll(r => !Rows.Contains(r));
        HasAnySelection = _selected.Count > 0;
    }

    [RelayCommand]
    private void SetRange(string? range)
    {
        _range = range is "Today" or "Guild" ? range : "All";
        OnPropertyChanged(nameof(IsRangeAll));
        OnPropertyChanged(nameof(IsRangeToday));
        OnPropertyChanged(nameof(IsRangeGuild));
        Refresh();
    }

    partial void OnSearchTextChanged(string value) => Refresh();

    [RelayCommand]
    private async Task CopySelected()
    {
        if (_selected.Count == 0) return;
        await _clipboard.CopyAsync(PlayerLog.BuildCopyText(_selected.Select(r => r.Sighting)));
    }

    [RelayCommand]
    private void ClearLog() => _log.Clear();

    [RelayCommand]
    private void RemovePlayer(string? name)
    {
        // A null or empty name removes nothing.
        if (!string.IsNullOrEmpty(name)) _log.Remove(name);
    }

    public void UpdateSelection(IList? selectedItems)
    {
        _selected = selectedItems?.OfType<PlayerRowVm>().ToList() ?? new();
        // This does not prune rows missing from Rows; Refresh does that on its next pass.
        HasAnySelection = _selected.Count > 0;
    }
}

/// <summary>One row of the Players list.</summary>
public partial class PlayerRowVm : ObservableObject
{
    /// <summary>
    /// The refresh time, kept so LastSeenDisplay changes only when Update supplies a new time.
    /// </summary>
    private DateTime _now;

    public PlayerRowVm(PlayerSighting p, DateTime nowUtc)
    {
        Sighting = p;
        _now = nowUtc;
    }

    public PlayerSighting Sighting { get; private set; }
    public string Name => Sighting.Name;
    public string GuildDisplay => string.IsNullOrEmpty(Sighting.Guild) ? "-" : Sighting.Guild;
    public string SightingsDisplay => $"{Sighting.TimesSeen}x";
    public string LastSeenDisplay => PlayerLog.Relative(_now - Sighting.LastSeenUtc);
    public string LastZoneDisplay => string.IsNullOrEmpty(Sighting.LastZone) ? "-" : Sighting.LastZone;

    public void Update(PlayerSighting p, DateTime nowUtc)
    {
        Sighting = p;
        _now = nowUtc;
        // An empty name tells bindings to read every property again, including the age based on
        // the new time.
        OnPropertyChanged(string.Empty);
    }
}
