/*
 * Mirrors a MarketFeed into four observable collections for binding, rebuilding them all whenever
 * the feed raises Changed and again after each push. The current sub-tab is held as a string, and
 * the flags and summary strings derived from it or from other properties are re-announced from the
 * generated change hooks. PushAsync sends the feed's pending payload through ApiClient and marks
 * the rows pushed only after the request succeeds, then records the server's counts through
 * NotePush. Formatting helpers turn wire prices, expiry text and UTC times into local display
 * strings, using "-" for missing values.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VeldeRo.App.ViewModels;

public partial class MarketViewModel : ObservableObject
{
    readonly MarketFeed _feed;

    [ObservableProperty] bool _captureRunning;
    [ObservableProperty] bool _feedEnabled;
    [ObservableProperty] string _pushStatus = "nothing pushed yet";
    [ObservableProperty] int _unparsedCount;
    [ObservableProperty] string _subTab = "Prices";

    public ObservableCollection<MarketCandidateRow> Candidates { get; } = new();
    public ObservableCollection<MarketOrderDisplay> Orders { get; } = new();
    public ObservableCollection<MarketLocationDisplay> Locations { get; } = new();
    public ObservableCollection<MarketTradeDisplay> Trades { get; } = new();

    /// <summary>
    /// These flags compare exact strings, so any other SubTab value leaves all three false.
    /// </summary>
    public bool IsPrices => SubTab == "Prices";
    public bool IsMyOrders => SubTab == "My Orders";
    public bool IsSync => SubTab == "Sync";
    public string StatusLine =>
        $"capture {(CaptureRunning ? "on" : "off")} · feed {(FeedEnabled ? "enabled" : "disabled in Settings")}";
    public bool HasOrders => Orders.Count > 0;
    public bool HasLocations => Locations.Count > 0;
    public bool HasTrades => Trades.Count > 0;
    public bool HasUnparsed => UnparsedCount > 0;
    public string UnparsedSummary =>
        $"{UnparsedCount} captured element{(UnparsedCount == 1 ? "" : "s")} did not match the expected shape (counted here, never faked as rows).";

    public MarketViewModel(MarketFeed feed)
    {
        _feed = feed;
        // Refresh runs on every feed change, and it also runs once here so the lists are filled
        // before the first change arrives.
        _feed.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// StatusLine is computed from both flags, so each flag's change hook must raise its
    /// notification.
    /// </summary>
    partial void OnCaptureRunningChanged(bool value) => OnPropertyChanged(nameof(StatusLine));

    partial void OnFeedEnabledChanged(bool value) => OnPropertyChanged(nameof(StatusLine));

    partial void OnUnparsedCountChanged(int value)
    {
        OnPropertyChanged(nameof(UnparsedSummary));
        OnPropertyChanged(nameof(HasUnparsed));
    }

    partial void OnSubTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsPrices));
        OnPropertyChanged(nameof(IsMyOrders));
        OnPropertyChanged(nameof(IsSync));
    }

    [RelayCommand]
    void SelectSubTab(string tab) => SubTab = tab;

    /// <summary>
    /// Record the outcome of a push as a status line, then refresh the displayed rows.
    /// </summary>
    public void NotePush(int prices, int orders, DateTime whenLocal, JsonElement resp)
    {
        var detail = "";
        // Only an object response adds detail; any other kind leaves the status without a city or
        // counts.
        if (resp.ValueKind == JsonValueKind.Object)
        {
            var city = resp.TryGetProperty("city", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            // A count field that is missing or not a number shows as 0 through IntOf.
            detail = $" - {city ?? "unknown city"}: {IntOf(resp, "pricesApplied")} applied, " +
                     $"{IntOf(resp, "pricesDropped")} dropped, {IntOf(resp, "ordersUpserted")} orders upserted";
        }
        PushStatus = $"pushed {prices} price rows + {orders} orders at {whenLocal:HH:mm:ss}{detail}";
        Refresh();
    }

    /// <summary>
    /// One push of the feed's pending rows to /market/sync. On success the rows are marked pushed
    /// and the result goes to this screen and the dashboard; a failure shows in PushStatus.
    /// </summary>
    public async Task<bool> PushAsync(ApiClient api, string region, DashboardViewModel? dash)
    {
        // A null payload means nothing is pending: no request is sent, PushStatus is left
        // unchanged, and the call still counts as success.
        if (_feed.BuildPush(region) is not { } payload) return true;
        var r = await api.SyncMarketAsync(payload);
        // On failure MarkPushed is skipped, so the rows stay pending for the next push.
        if (!r.Ok) { PushStatus = $"push failed at {DateTime.Now:HH:mm:ss} - {r.Error}"; return false; }
        // MarkPushed comes before NotePush, so the Refresh inside NotePush reads the feed's state
        // after marking.
        _feed.MarkPushed();
        NotePush(payload.Prices.Count, payload.Orders.Count, DateTime.Now, r.Value);
        // The dashboard gets a combined count, so 40 prices plus 3 orders reports 43.
        dash?.SetMarketPush(payload.Prices.Count + payload.Orders.Count, DateTime.Now);
        return true;
    }

    /// <summary>
    /// GetInt32 throws for a number that does not fit Int32, such as 3.5.
    /// </summary>
    static int IntOf(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Each list is cleared and rebuilt from the feed on every call, with orders and trades sorted
    /// newest first.
    /// </summary>
    void Refresh()
    {
        Candidates.Clear();
        foreach (var c in _feed.CandidateStatuses)
            Candidates.Add(new MarketCandidateRow(c.Name, c.Code.ToString(), c.Hits.ToString(),
                c.LastSeenUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "-"));

        Locations.Clear();
        foreach (var l in _feed.LocationSummaries)
            Locations.Add(new MarketLocationDisplay(
                l.LocationId.Length > 0 ? Place(l.LocationId) : "(unknown location)",
                l.RowCount.ToString(),
                l.PendingCount > 0 ? l.PendingCount.ToString() : "-",
                l.LastObservedUtc.ToLocalTime().ToString("HH:mm:ss"),
                l.LocationId.Length > 0 ? (l.LastPushUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "not pushed") : "local only"));

        Orders.Clear();
        foreach (var o in _feed.Orders.OrderByDescending(o => o.SeenUtc))
            Orders.Add(new MarketOrderDisplay(
                o.ItemTypeId.Length > 0 ? o.ItemTypeId : "(unknown id)",
                o.Side.Length > 0 ? o.Side : "-",
                o.Amount.ToString(),
                FormatWireSilver(o.UnitPriceSilver),
                o.LocationId.Length > 0 ? Place(o.LocationId) : "-",
                FormatExpiry(o.Expires)));

        Trades.Clear();
        foreach (var t in _feed.Trades.OrderByDescending(t => t.TimeUtc))
            Trades.Add(new MarketTradeDisplay(
                t.ItemTypeId,
                t.Side,
                t.Amount.ToString(),
                FormatDisplaySilver(t.UnitPriceSilver),
                t.State,
                t.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));

        // The setter's hook fires only when the count changes. Has* must be raised by hand because
        // they read collection counts that change without a property notification.
        UnparsedCount = _feed.UnparsedCount;
        OnPropertyChanged(nameof(HasOrders));
        OnPropertyChanged(nameof(HasLocations));
        OnPropertyChanged(nameof(HasTrades));
    }

    /// <summary>
    /// Ids that the shared map cannot resolve are shown as they are.
    /// </summary>
    static string Place(string id) => ClusterNameMap.Shared.TryResolve(id, out var n) ? n : id;

    /// Wire unit price 10000 = 1 silver; 0 means "not supplied" - show that as "-", never a fake zero.
    static string FormatWireSilver(long raw) =>
        raw <= 0 ? "-" : (raw / 10000m).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Trade prices are already in whole silver, so there is no division: 1500 shows as "1,500".
    /// </summary>
    static string FormatDisplaySilver(long silver) =>
        silver <= 0 ? "-" : silver.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);

    /// Expiry text is parsed as a date (UTC assumed) and shown in local time; text that
    /// does not parse is shown as it is.
    static string FormatExpiry(string iso)
    {
        if (iso.Length == 0) return "-";
        // An offset written in the text is kept; AssumeUniversal applies only when the text has
        // none.
        return DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : iso;
    }
}
