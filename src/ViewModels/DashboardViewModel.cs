/*
 * Backs the dashboard tiles by holding display strings as observable properties and filling them
 * from the injected trackers and feeds. The constructor subscribes to the maps and island-timer
 * change events, starts a 30-second dispatcher timer and calls RefreshLive once so tiles are
 * filled before the first tick. Each Refresh method reads its source and writes either a
 * placeholder ("-" with a "no ... yet" caption) or formatted values. The push tiles and the bank
 * tile are set from outside through the Set methods, and the bonus card is filled by awaiting
 * LoadBonusAsync, which hands the API's JSON to Parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;

namespace VeldeRo.App.ViewModels;

/// <summary>Source-aware dashboard cards — each tile shows its real data or a clear
/// idle/not-yet state, never a fabricated number.</summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly RecapTracker _recap;
    private readonly IslandTimersFeed _islands;
    private readonly MapsHistory _maps;
    private readonly CombatTracker _combat;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI dispatcher, so RefreshLive can clear and refill the
    /// bound collections directly.
    /// </summary>
    private readonly DispatcherTimer _tick;

    [ObservableProperty] private bool _authVerified;
    [ObservableProperty] private bool _hasBank;      // gates the inventory card

    /// <summary>Drive the Destiny Board push tile from the live publish outcome.</summary>
    public void SetDestinyPush(int mapped, DateTime whenLocal)
    {
        DestinyStatus = "pushed";
        DestinyPushed = true;
        // Only the clock time is kept, as 24-hour "HH:mm" of the local time passed in, such as
        // "14:05", so pushes on different days look the same.
        DestinyItems = mapped.ToString();
        DestinyLastPush = whenLocal.ToString("HH:mm");
    }

    /// <summary>Drive the Market Book push tile from the live publish outcome.</summary>
    public void SetMarketPush(int items, DateTime whenLocal)
    {
        MarketStatus = "pushed";
        MarketPushed = true;
        MarketItems = items.ToString();
        MarketLastPush = whenLocal.ToString("HH:mm");
    }

    /// <summary>Drive the inventory summary tile from the stored bank snapshot (null = none).</summary>
    public void SetBankSnapshot(BankSnapshot? snap)
    {
        // A null snapshot puts the tile back to its placeholders and clears HasBank, which hides
        // the inventory card.
        if (snap is null)
        {
            HasBank = false;
            BankTotal = "-";
            BankCapturedAt = "no data yet";
            return;
        }
        HasBank = true;
        // "N0" groups thousands with no decimals under the current culture, so 1234567 shows as
        // "1,234,567" in en-US.
        BankTotal = snap.TotalSilver.ToString("N0");
        // The capture time is stored in UTC and converted to local time before it is shown as
        // month-day and 24-hour time.
        BankCapturedAt = "silver · captured " + snap.CapturedAtUtc.ToLocalTime().ToString("MM-dd HH:mm");
    }

    // Session
    [ObservableProperty] private string _linkedUser = "-";
    [ObservableProperty] private string _authLabel = "not linked";
    [ObservableProperty] private string _region = "-";

    [ObservableProperty] private string _captureState = "On";
    [ObservableProperty] private string _captureCaption = "passive - read-only";
    [ObservableProperty] private string _serverState = "-";
    [ObservableProperty] private string _serverHost = "";
    [ObservableProperty] private string _bankTotal = "-";
    [ObservableProperty] private string _bankCapturedAt = "no data yet";
    [ObservableProperty] private string _sessionValue = "-";
    [ObservableProperty] private string _sessionSub = "no session yet";
    [ObservableProperty] private string _islandDue = "-";
    [ObservableProperty] private string _islandDueSub = "no timers yet";
    [ObservableProperty] private string _fightsValue = "-";
    [ObservableProperty] private string _fightsSub = "no fights saved";
    [ObservableProperty] private string _destinyStatus = "idle";
    [ObservableProperty] private bool _destinyPushed;
    [ObservableProperty] private string _destinyItems = "-";
    [ObservableProperty] private string _destinyLastPush = "-";
    [ObservableProperty] private string _marketStatus = "idle";
    [ObservableProperty] private bool _marketPushed;
    [ObservableProperty] private string _marketItems = "-";
    [ObservableProperty] private string _marketLastPush = "-";

    /// <summary>Recent zone visits (live client writes) — proves data flowing in.</summary>
    public ObservableCollection<DashZoneRow> RecentZones { get; } = new();
    [ObservableProperty] private bool _hasZones;

    /// <summary>Recent saved fights, newest first — last completed combat.</summary>
    public ObservableCollection<DashFightRow> RecentFights { get; } = new();
    [ObservableProperty] private bool _hasRecentFights;

    // Bonus (API-sourced)
    [ObservableProperty] private string _bonusTitle = "TODAY'S BONUS";
    [ObservableProperty] private string _bonusDesc = "Straight from the VELDERO API - proves the client and auth path (phase 1).";
    [ObservableProperty] private string _bonusStatus = "Not loaded.";
    public ObservableCollection<BonusEntryRow> BonusEntries { get; } = new();

    public DashboardViewModel(ApiClient api, RecapTracker recap, IslandTimersFeed islands,
        MapsHistory maps, CombatTracker combat)
    {
        _api = api;
        _recap = recap;
        _islands = islands;
        _maps = maps;
        _combat = combat;
        _maps.Changed += RefreshZones;
        // Island timers land asynchronously — re-reduce the
        // "due" tile when they do, not just on the tick (which can be hidden).
        _islands.Changed += RefreshIslands;
        // Keep the session / due / timers / fights / zone tiles live from
        // the local trackers (no network — safe while auth is down).
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _tick.Tick += delegate { RefreshLive(); };
        _tick.Start();
        // This first pass fills the tiles at once instead of leaving placeholders until the timer
        // first fires 30 seconds later.
        RefreshLive();
    }

    private void RefreshLive()
    {
        RefreshRecap();
        RefreshIslands();
        RefreshFights();
        RefreshZones();
    }

    // Session controls on the fame tile; the shell sets Copy to its clipboard.
    public Func<string, Task>? Copy { get; set; }
    /// <summary>
    /// These four properties read _recap directly and have no backing field, so their change
    /// notifications come only from RefreshRecap.
    /// </summary>
    public bool CanStartSession => _recap.CanStart;
    public bool SessionLive => _recap.SessionLive;
    public bool HasSession => _recap.HasSession;
    public string PauseText => _recap.IsPaused ? "Resume" : "Pause";

    [RelayCommand]
    private void StartSession() { _recap.Start(); RefreshRecap(); }

    [RelayCommand]
    private void PauseSession()
    {
        // One command toggles the session, and PauseText flips its button label to match.
        if (_recap.IsPaused) _recap.Resume(); else _recap.Pause();
        RefreshRecap();
    }

    [RelayCommand]
    private void StopSession() { _recap.Stop(); RefreshRecap(); }

    [RelayCommand]
    private Task CopySession() => Copy?.Invoke(_recap.CopyText()) ?? Task.CompletedTask;

    private void RefreshRecap()
    {
        // These notifications are raised before the early return so the session buttons still
        // update when no session exists.
        OnPropertyChanged(nameof(CanStartSession));
        OnPropertyChanged(nameof(SessionLive));
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(PauseText));
        if (!_recap.HasSession)
        {
            SessionValue = "-";
            SessionSub = "no session yet";
            return;
        }
        double fame = _recap.SessionTotal(RecapMetric.Fame);
        double silver = _recap.SessionTotal(RecapMetric.Silver);
        SessionValue = fame.ToString("N0");
        // The totals are rounded by "N0" and the state enum is lowercased, so 12345.6 silver in
        // state Running shows as "12,346 silver · running".
        SessionSub = $"{silver:N0} silver · {_recap.State.ToString().ToLowerInvariant()}";
    }

    private void RefreshIslands()
    {
        // This takes the first island in the feed's order that has a timer, which is not
        // necessarily the one due soonest.
        IslandSummary? mine = _islands.Islands.FirstOrDefault(
            i => i.NextReadyUtc.HasValue);
        if (mine is null)
        {
            IslandDue = "-";
            IslandDueSub = "no timers yet";
            return;
        }
        // The null-forgiving operator holds because the filter above kept only islands whose
        // NextReadyUtc has a value.
        IslandDue = Until(mine.NextReadyUtc!.Value);
        IslandDueSub = mine.ReadyCount > 0
            ? $"{mine.DisplayName} · {mine.ReadyCount} ready"
            : mine.DisplayName;
    }

    private void RefreshFights()
    {
        IReadOnlyList<SavedFight> fights = _combat.SavedFights;
        int n = fights.Count;
        if (n == 0)
        {
            FightsValue = "-";
            FightsSub = "no fights saved";
            RecentFights.Clear();
            HasRecentFights = false;
            return;
        }
        FightsValue = n.ToString();
        // The last saved fight is taken as the latest one. If its top DPS is zero, including when
        // it has no entities, the caption shows the saved count instead.
        double topDps = TopDps(fights[n - 1]);
        FightsSub = topDps > 0 ? $"last {topDps:N0} dps" : $"{n} saved";

        // Newest first, last 5.
        RecentFights.Clear();
        // With eight saved fights, reversing and taking five yields the fights at indexes 7, 6, 5,
        // 4 and 3, newest first.
        foreach (var f in fights.AsEnumerable().Reverse().Take(5))
        {
            double dps = TopDps(f);
            string zone = f.Zone.Length > 0 ? f.Zone : "-";
            RecentFights.Add(new DashFightRow(
                f.Label,
                RecapTracker.FormatDuration(f.DurationSec) + " · " + zone,
                dps > 0 ? dps.ToString("N0") + "/s" : "-"));
        }
        // Here n is above zero, so at least one row was added and this is true.
        HasRecentFights = RecentFights.Count > 0;
    }

    private static double TopDps(SavedFight f)
        => f.Entities.Count > 0 ? f.Entities.Max(e => e.Dps) : 0d;

    private void RefreshZones()
    {
        RecentZones.Clear();
        // At most six visits are shown, in the history's own order. An open visit shows "here
        // now", and a closed one shows its age from when it was entered, not when it was left.
        foreach (MapVisit v in _maps.Visits.Take(6))
        {
            RecentZones.Add(new DashZoneRow(v.Name,
                v.LeftUtc.HasValue ? Ago(v.EnteredUtc) : "here now"));
        }
        HasZones = RecentZones.Count > 0;
    }

    private static string Until(DateTime utc)
    {
        // Minutes are truncated. 2h 35m 50s left shows "2h 35m", 45 minutes shows "45m", under a
        // minute shows "0m" and a past time shows "ready".
        TimeSpan t = utc - DateTime.UtcNow;
        if (t <= TimeSpan.Zero) return "ready";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        return $"{t.Minutes}m";
    }

    private static string Ago(DateTime utc)
    {
        TimeSpan t = DateTime.UtcNow - utc;
        // A timestamp in the future is clamped to zero so it reads "just now" rather than a
        // negative age.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalMinutes < 1) return "just now";
        // Each step truncates, so 59m59s shows "59m ago" and 90 minutes shows "1h ago".
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes}m ago";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours}h ago";
        return $"{(int)t.TotalDays}d ago";
    }

    public async Task LoadBonusAsync(string region)
    {
        // The old rows are cleared before the await so stale bonuses never sit beside the
        // "Loading..." text. On failure the error message replaces the status and the list stays
        // empty.
        BonusStatus = "Loading...";
        BonusEntries.Clear();
        ApiClient.Result<JsonElement> r = await _api.GetBonusAsync(region);
        if (!r.Ok)
        {
            BonusStatus = r.Error;
            return;
        }
        Parse(r.Value);
        // Parse sets the status to empty, so when it adds no rows, whether from a malformed body
        // or an empty list, this pending message is what the user sees.
        if (BonusEntries.Count == 0)
        {
            BonusStatus = "Pending - today's bonus is not posted yet.";
        }
    }

    /// <summary>
    /// The parse is tolerant. A missing or wrongly typed field is skipped or shown as "?" or "-",
    /// and the title and description are overwritten only when their fields are present, so earlier
    /// values stay otherwise.
    /// </summary>
    private void Parse(JsonElement el)
    {
        BonusStatus = "";
        if (el.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        if (el.TryGetProperty("region", out JsonElement regionEl)
            && regionEl.ValueKind == JsonValueKind.String)
        {
            BonusTitle = "TODAY'S BONUS · " + regionEl.GetString()!.ToUpperInvariant();
        }
        if (el.TryGetProperty("date", out JsonElement dateEl)
            && dateEl.ValueKind == JsonValueKind.String)
        {
            BonusDesc = "Reset day " + dateEl.GetString() + " - straight from the VELDERO API.";
        }
        if (!el.TryGetProperty("entries", out JsonElement entriesEl)
            || entriesEl.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (JsonElement e in entriesEl.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string tier = e.TryGetProperty("tier", out JsonElement tierEl)
                && tierEl.ValueKind == JsonValueKind.Number
                ? $"+{tierEl.GetInt32()}%" : "?";
            string category = e.TryGetProperty("category", out JsonElement catEl)
                && catEl.ValueKind == JsonValueKind.String
                ? catEl.GetString()!.Replace('_', ' ') : "?";
            string? city = null;
            string desc = category;
            if (e.TryGetProperty("bestCity", out JsonElement cityEl)
                && cityEl.ValueKind == JsonValueKind.Object)
            {
                if (cityEl.TryGetProperty("name", out JsonElement nEl)
                    && nEl.ValueKind == JsonValueKind.String)
                {
                    city = nEl.GetString();
                }
                if (cityEl.TryGetProperty("modifier", out JsonElement mEl)
                    && mEl.ValueKind == JsonValueKind.Number)
                {
                    // The "0.#" format keeps at most one decimal, so 15 shows "+15%" and 12.5
                    // shows "+12.5%". Without a modifier the description stays as the bare
                    // category.
                    desc = $"{category} · best craft city +{mEl.GetDouble():0.#}%";
                }
            }
            // A missing city name shows "-", and names are uppercased for the tile.
            BonusEntries.Add(new BonusEntryRow(tier, (city ?? "-").ToUpperInvariant(), desc));
        }
    }
}
