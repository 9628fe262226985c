/*
 * Turns captured market packets into data waiting to be pushed, plus a debounced scheduler that
 * pushes it. OnPacketBatch keeps only five packet names and sends each to a decoder: offers and
 * requests build per-location price aggregates, own-order lists replace order records, and mail
 * lists paired with later mail reads rebuild finished or expired trades. Each real change goes
 * through Touch, which stamps the entry as pending. BuildPush takes pending entries and remembers
 * their stamps; MarkPushed then clears only those still carrying the same stamp. Saved state in
 * market.json has no pending flags, so a restart resends nothing, and SyncScheduler calls the push
 * on a one-second UI timer.
 */
using System.Globalization;
using System.Text.Json;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>One of the player's own open market orders. UnitPriceSilver is in wire units (silver × 10⁴).</summary>
public sealed record MarketOwnOrder(
    long Id, string ItemTypeId, int Quality, string Side, int Amount, long UnitPriceSilver,
    string LocationId, string Expires, DateTime SeenUtc);

/// <summary>Aggregated offers/requests for one (location, item, quality). Prices in wire units; 0 = side not seen.</summary>
public sealed class MarketPriceRow
{
    public string LocationId { get; set; } = "";
    public string ItemTypeId { get; set; } = "";
    public int Quality { get; set; }
    /// <summary>
    /// Sell fields come from offers and Buy fields from requests; 0 doubles as "not seen yet",
    /// which is why the minimum update treats 0 as empty.
    /// </summary>
    public long SellMin { get; set; }
    public long SellMax { get; set; }
    public long BuyMin { get; set; }
    public long BuyMax { get; set; }
    /// <summary>
    /// Time of the latest packet that touched the row; BuildPush and LocationSummaries sort on it.
    /// </summary>
    public DateTime ObservedUtc { get; set; }
}

/// <summary>
/// Market capture: offers and requests aggregated per item and quality for the current location,
/// the player's own orders, and trades rebuilt from marketplace summary mails. Keeps what has not
/// been pushed yet; <see cref="BuildPush"/> and <see cref="MarkPushed"/> drive the outbox.
/// </summary>
public sealed class MarketFeed
{
    /// <summary>
    /// Trades count against MaxPushOrders together with own orders.
    /// </summary>
    public const int MaxPushPrices = 500;
    public const int MaxPushOrders = 200;
    /// <summary>
    /// Decimal divisor, so wire-to-silver division keeps the fraction until the final cast
    /// truncates it.
    /// </summary>
    private const decimal Wire = 10_000m;

    /// <summary>
    /// Only these packet names are handled, and CandidateStatuses reports them in this order.
    /// </summary>
    private static readonly string[] Names =
        ["AuctionGetOffers", "AuctionGetRequests", "AuctionGetMyOpenAuctions", "GetMailInfos", "ReadMail"];

    private readonly bool _captureTrades;
    /// <summary>
    /// The location part of the key is CurrentLocationId at the time of observation, not a field of
    /// the auction.
    /// </summary>
    private readonly Dictionary<(string Loc, string Item, int Q), MarketPriceRow> _prices = new();
    private readonly Dictionary<long, MarketOwnOrder> _orders = new();
    private readonly Dictionary<long, MarketTradeRow> _trades = new();
    /// <summary>
    /// Mail id to type and time from GetMailInfos; ReadMail is dropped unless its id is already
    /// listed here.
    /// </summary>
    private readonly Dictionary<long, (string Type, DateTime Utc)> _mails = new();
    /// <summary>
    /// Location to the time of the last MarkPushed that included price rows of that location.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastPush = new();
    /// <summary>
    /// Per packet name: last code, number of hits and time of the last hit.
    /// </summary>
    private readonly Dictionary<string, (short Code, long Hits, DateTime? Last)> _hits = new();
    // Pending entries map to the change stamp they had when they became dirty; a push
    // clears only entries that have not changed again since it was built.
    private readonly Dictionary<object, long> _dirty = new();
    /// <summary>
    /// What the last BuildPush took: dirty key, its stamp then, and the location for price rows
    /// (null for orders and trades).
    /// </summary>
    private List<(object Key, long Stamp, string? Loc)> _built = new();
    /// <summary>
    /// Grows by one on every Touch, so a later change always gets a larger stamp than a built one.
    /// </summary>
    private long _stamp;
    /// <summary>
    /// Set by Touch and MarkPushed, cleared by SaveIfDirty.
    /// </summary>
    private bool _unsaved;

    /// <summary>
    /// When false, mail packets are still counted in the hit statistics but never decoded.
    /// </summary>
    public MarketFeed(bool captureTrades) => _captureTrades = captureTrades;

    public bool Enabled { get; set; } = true;
    public string CurrentLocationId { get; set; } = "";
    public int UnparsedCount { get; private set; }
    /// <summary>
    /// Counts pending entries of every location, while BuildPush sends only current-location
    /// prices, so this can stay true while BuildPush returns null.
    /// </summary>
    public bool HasPending => _dirty.Count > 0;

    public event Action? Changed;

    /// <summary>
    /// Each list is a fresh copy of the dictionary values.
    /// </summary>
    public IReadOnlyList<MarketOwnOrder> Orders => _orders.Values.ToList();
    public IReadOnlyList<MarketTradeRow> Trades => _trades.Values.ToList();
    public IReadOnlyList<MarketPriceRow> Prices => _prices.Values.ToList();

    /// <summary>
    /// One summary per location with row count, pending count, newest observation and last push,
    /// newest observation first.
    /// </summary>
    public IReadOnlyList<MarketLocationSummary> LocationSummaries => _prices.Values
        .GroupBy(r => r.LocationId)
        .Select(g => new MarketLocationSummary(g.Key, g.Count(), g.Count(r => _dirty.ContainsKey(Key(r))),
            g.Max(r => r.ObservedUtc), _lastPush.TryGetValue(g.Key, out var t) ? t : null))
        .OrderByDescending(s => s.LastObservedUtc)
        .ToList();

    /// <summary>
    /// Names never seen still get an entry with code 0, no hits and no time.
    /// </summary>
    public IReadOnlyList<IslandCandidateStatus> CandidateStatuses => Names
        .Select(n => _hits.TryGetValue(n, out var h)
            ? new IslandCandidateStatus(n, h.Code, h.Hits, h.Last)
            : new IslandCandidateStatus(n, 0, 0, null))
        .ToList();

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        // While disabled a whole batch is ignored, hit counters included.
        if (!Enabled) return;
        var changed = false;
        foreach (var p in batch)
        {
            if (Array.IndexOf(Names, p.Name) < 0) continue;
            var h = _hits.GetValueOrDefault(p.Name);
            // On the first hit GetValueOrDefault yields the default tuple, so the count starts at
            // 1.
            _hits[p.Name] = (p.Code, h.Hits + 1, p.Utc);
            // Any matching packet raises Changed, even one that decodes to nothing or whose mail
            // capture is off.
            changed = true;
            switch (p.Name)
            {
                case "AuctionGetOffers": ObserveAuctions(p, sell: true); break;
                case "AuctionGetRequests": ObserveAuctions(p, sell: false); break;
                case "AuctionGetMyOpenAuctions": ObserveOwnOrders(p); break;
                case "GetMailInfos": if (_captureTrades) ObserveMailInfos(p.Parameters); break;
                case "ReadMail": if (_captureTrades) ObserveReadMail(p.Parameters); break;
            }
        }
        // Changed fires once per batch, not once per packet.
        if (changed) Changed?.Invoke();
    }

    // ---- decoding ----

    private sealed record Auction(long Id, string ItemTypeId, int Quality, long UnitPriceSilver, int Amount, string? AuctionType,
        string? Expires, string? LocationId);

    /// <summary>
    /// Accepts only a JSON object with an integer Id, a non-empty string ItemTypeId and a
    /// non-negative integer UnitPriceSilver; missing quality or amount become 0. Anything else,
    /// including text that is not JSON, adds one to UnparsedCount and yields null.
    /// </summary>
    private Auction? ParseAuction(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var o = d.RootElement;
            if (o.ValueKind == JsonValueKind.Object
                && o.TryGetProperty("Id", out var id) && id.TryGetInt64(out var idv)
                && o.TryGetProperty("ItemTypeId", out var it) && it.ValueKind == JsonValueKind.String && it.GetString() is { Length: > 0 } item
                && o.TryGetProperty("UnitPriceSilver", out var up) && up.TryGetInt64(out var unit) && unit >= 0)
            {
                var q = o.TryGetProperty("QualityLevel", out var ql) && ql.TryGetInt32(out var qv) ? qv : 0;
                var amt = o.TryGetProperty("Amount", out var a) && a.TryGetInt32(out var av) ? av : 0;
                // Strings are returned as-is, numbers as their raw JSON text, and any other kind
                // or a missing property as null.
                string? Str(string n) => o.TryGetProperty(n, out var v)
                    ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null }
                    : null;
                return new Auction(idv, item, q, unit, amt, Str("AuctionType"), Str("Expires"), Str("LocationId"));
            }
        }
        catch (JsonException) { }
        UnparsedCount++;
        return null;
    }

    /// <summary>
    /// Parameter 0 may be an array of JSON strings or a single one; anything else yields no
    /// entries.
    /// </summary>
    private static IEnumerable<string> Entries(CapturedPacket p) =>
        p.Parameters.GetValueOrDefault(0) as string[] ?? (p.Parameters.GetValueOrDefault(0) is string s ? [s] : []);

    private void ObserveAuctions(CapturedPacket p, bool sell)
    {
        foreach (var e in Entries(p))
        {
            if (ParseAuction(e) is not { } a) continue;
            var k = (CurrentLocationId, a.ItemTypeId, a.Quality);
            if (!_prices.TryGetValue(k, out var r))
                _prices[k] = r = new MarketPriceRow { LocationId = k.CurrentLocationId, ItemTypeId = a.ItemTypeId, Quality = a.Quality };
            else if (!_dirty.ContainsKey(Key(r)))
                r.SellMin = r.SellMax = r.BuyMin = r.BuyMax = 0; // pushed rows start a fresh aggregate
            // With SellMin 0 an offer at 300 sets 300; a later offer at 250 lowers it to 250,
            // while SellMax keeps 300.
            if (sell) { r.SellMin = r.SellMin == 0 ? a.UnitPriceSilver : Math.Min(r.SellMin, a.UnitPriceSilver); r.SellMax = Math.Max(r.SellMax, a.UnitPriceSilver); }
            else { r.BuyMin = r.BuyMin == 0 ? a.UnitPriceSilver : Math.Min(r.BuyMin, a.UnitPriceSilver); r.BuyMax = Math.Max(r.BuyMax, a.UnitPriceSilver); }
            r.ObservedUtc = p.Utc;
            // Passing the row lets Touch turn it into the same tuple key that Key builds
            // everywhere else.
            Touch(r);
        }
    }

    private void ObserveOwnOrders(CapturedPacket p)
    {
        foreach (var e in Entries(p))
        {
            if (ParseAuction(e) is not { } a) continue;
            // Only a case-insensitive "request" makes a BUY order; any other value, null included,
            // counts as SELL.
            var side = string.Equals(a.AuctionType, "request", StringComparison.OrdinalIgnoreCase) ? "BUY" : "SELL";
            var o = new MarketOwnOrder(a.Id, a.ItemTypeId, a.Quality, side, a.Amount, a.UnitPriceSilver,
                a.LocationId ?? CurrentLocationId, a.Expires ?? "", p.Utc);
            // Record equality covers every member, so an order identical except for SeenUtc
            // updates its time without becoming pending again.
            if (_orders.TryGetValue(a.Id, out var old) && old with { SeenUtc = p.Utc } == o) { _orders[a.Id] = o; continue; }
            _orders[a.Id] = o;
            Touch(OrderKey(a.Id));
        }
    }

    /// <summary>
    /// Ids, types and times arrive as parallel arrays and only the shortest length is used: 5 ids,
    /// 4 types and 5 times process 4 mails.
    /// </summary>
    private void ObserveMailInfos(Dictionary<byte, object> p)
    {
        var ids = Longs(p.GetValueOrDefault(3));
        var types = p.GetValueOrDefault(11) as string[] ?? [];
        var times = Longs(p.GetValueOrDefault(12));
        var n = Math.Min(ids.Length, Math.Min(types.Length, times.Length));
        for (var i = 0; i < n; i++)
        {
            // Times are ticks; values outside the DateTime range would throw in the constructor,
            // so they are skipped.
            if (times[i] < DateTime.MinValue.Ticks || times[i] > DateTime.MaxValue.Ticks) continue;
            _mails[ids[i]] = (types[i], new DateTime(times[i], DateTimeKind.Utc));
        }
    }

    /// <summary>
    /// A long[] is used as-is; other arrays are converted element by element with 0 when
    /// ObjectToLong yields null; any other value gives an empty array.
    /// </summary>
    private static long[] Longs(object? v) => v switch
    {
        long[] l => l,
        Array a => a.Cast<object?>().Select(x => x.ObjectToLong() ?? 0).ToArray(),
        _ => [],
    };

    /// <summary>
    /// Needs the mail id in parameter 0 and the body in parameter 1; mail types without an order
    /// side or without a finished or expired state return without counting as unparsed.
    /// </summary>
    private void ObserveReadMail(Dictionary<byte, object> p)
    {
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } id || !_mails.TryGetValue(id, out var mail)) return;
        if (p.GetValueOrDefault(1) is not string body) return;
        var side = mail.Type.Contains("SELLORDER", StringComparison.Ordinal) ? "SELL"
            : mail.Type.Contains("BUYORDER", StringComparison.Ordinal) ? "BUY" : null;
        var state = mail.Type.Contains("_FINISHED", StringComparison.Ordinal) ? "finished"
            : mail.Type.Contains("_EXPIRED", StringComparison.Ordinal) ? "expired" : null;
        if (side is null || state is null) return;
        if (ParseMailBody(body, state) is not { } t) { UnparsedCount++; return; }
        // Quality is not in the mail body, so it is stored as 0 and pushed as 1.
        var row = new MarketTradeRow(id, t.Item, 0, side, t.Amount, t.Unit, state, mail.Utc);
        // Reading the same mail again with the same result leaves the trade untouched and not
        // pending.
        if (_trades.TryGetValue(id, out var old) && old == row) return;
        _trades[id] = row;
        Touch(TradeKey(id));
    }

    /// <summary>
    /// Finished: "amount|item|totalWire|unitWire", unit = total / 10⁴ / amount.
    /// Expired: "filled|amount|totalRealizedWire|item|…", unit = total / 10⁴ / filled (0 when none filled).
    /// </summary>
    private static (string Item, int Amount, long Unit)? ParseMailBody(string body, string state)
    {
        // Returned Unit is already silver: finished "10|ITEM|1500000" gives 1500000 / 10⁴ = 150, /
        // 10 = 15; expired "4|10|600000|ITEM" gives 60 / 4 = 15.
        var f = body.Split('|');
        static bool TryLong(string s, out long v) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        if (state == "finished")
        {
            // Amount must lie between 1 and int.MaxValue and the item must be non-empty; fields
            // past the total are not read.
            if (f.Length < 3 || !TryLong(f[0], out var amount) || amount <= 0 || amount > int.MaxValue || f[1].Length == 0 || !TryLong(f[2], out var total)) return null;
            return (f[1], (int)amount, (long)(total / Wire / amount));
        }
        // Amount is checked only against int.MaxValue here; a filled count of 0 or less gives a
        // unit price of 0.
        if (f.Length < 4 || !TryLong(f[0], out var filled) || !TryLong(f[1], out var amt) || amt > int.MaxValue || !TryLong(f[2], out var realized) || f[3].Length == 0) return null;
        return (f[3], (int)amt, filled > 0 ? (long)(realized / Wire / filled) : 0);
    }

    // ---- outbox ----

    private static (string, string, int) Key(MarketPriceRow r) => (r.LocationId, r.ItemTypeId, r.Quality);
    /// <summary>
    /// String prefixes keep order and trade keys apart in the shared _dirty map, whose price keys
    /// are tuples.
    /// </summary>
    private static string OrderKey(long id) => "order:" + id;
    /// <summary>
    /// The same string is also sent as the order id of a trade in BuildPush.
    /// </summary>
    private static string TradeKey(long id) => "mail:" + id;

    private void Touch(object key)
    {
        // Rows are replaced by their tuple key, since rows use reference equality and would never
        // match a later lookup.
        if (key is MarketPriceRow r) key = Key(r);
        _dirty[key] = ++_stamp;
        _unsaved = true;
    }

    /// <summary>
    /// The pending rows of the current location plus all pending orders and mail trades, capped at
    /// <see cref="MaxPushPrices"/>/<see cref="MaxPushOrders"/>; null when nothing is pending.
    /// Remembers what it took so <see cref="MarkPushed"/> clears exactly that.
    /// </summary>
    public MarketSyncPayload? BuildPush(string region)
    {
        var now = DateTimeOffset.UtcNow;
        var built = new List<(object, long, string?)>();
        var prices = new List<MarketPriceDto>();
        var loc = CurrentLocationId;
        // With no current location no prices are sent at all, yet pending orders and trades still
        // are.
        if (loc.Length > 0)
            foreach (var r in _prices.Values.Where(r => r.LocationId == loc && _dirty.ContainsKey(Key(r))).OrderByDescending(r => r.ObservedUtc).Take(MaxPushPrices))
            {
                // Quality 0 (missing) is sent as 1, and wire prices are converted to whole silver,
                // with 0 staying 0.
                prices.Add(new MarketPriceDto(r.ItemTypeId, Math.Max(1, r.Quality), Silver(r.SellMin), Silver(r.SellMax),
                    Silver(r.BuyMin), Silver(r.BuyMax), new DateTimeOffset(r.ObservedUtc, TimeSpan.Zero)));
                // The location is kept so MarkPushed can set its last-push time.
                built.Add((Key(r), _dirty[Key(r)], loc));
            }
        var orders = new List<MarketOrderDto>();
        foreach (var o in _orders.Values.Where(o => _dirty.ContainsKey(OrderKey(o.Id))))
        {
            // The cap is checked before adding and trades share it after orders, so 200 pending
            // orders leave all trades for a later push.
            if (orders.Count >= MaxPushOrders) break;
            orders.Add(new MarketOrderDto(o.Id.ToString(CultureInfo.InvariantCulture), o.ItemTypeId, Math.Max(1, o.Quality), o.Side,
                o.Amount, Silver(o.UnitPriceSilver), ParseExpiry(o.Expires), "open", new DateTimeOffset(o.SeenUtc, TimeSpan.Zero)));
            built.Add((OrderKey(o.Id), _dirty[OrderKey(o.Id)], null));
        }
        foreach (var t in _trades.Values.Where(t => _dirty.ContainsKey(TradeKey(t.MailId))))
        {
            if (orders.Count >= MaxPushOrders) break;
            // UnitPriceSilver is passed unconverted because ParseMailBody has already divided by
            // 10⁴.
            orders.Add(new MarketOrderDto(TradeKey(t.MailId), t.ItemTypeId, Math.Max(1, t.Quality), t.Side, t.Amount,
                t.UnitPriceSilver, null, t.State, new DateTimeOffset(t.TimeUtc, TimeSpan.Zero)));
            built.Add((TradeKey(t.MailId), _dirty[TradeKey(t.MailId)], null));
        }
        // Replaced even when nothing is built, in which case a following MarkPushed clears
        // nothing.
        _built = built;
        if (prices.Count == 0 && orders.Count == 0) return null;
        return new MarketSyncPayload(now, region, loc.Length > 0 ? loc : null, prices, orders);
    }

    /// <summary>
    /// Truncates toward zero: 1,234,567 wire is 123.4567 and becomes 123 silver.
    /// </summary>
    private static long Silver(long wire) => (long)(wire / Wire);

    /// <summary>
    /// An empty or unparseable expiry gives null; a time without an offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? ParseExpiry(string iso) =>
        iso.Length > 0 && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>Clears the pending flags of what the last <see cref="BuildPush"/> took, unless changed since.</summary>
    public void MarkPushed()
    {
        var now = DateTime.UtcNow;
        foreach (var (key, stamp, loc) in _built)
        {
            // An entry touched after the build has a larger stamp and stays pending: built at
            // stamp 7, touched again to 9, it survives.
            if (_dirty.TryGetValue(key, out var s) && s == stamp) _dirty.Remove(key);
            if (loc is not null) _lastPush[loc] = now;
        }
        // Cleared so a second MarkPushed without a new build changes nothing.
        _built = new();
        // Last-push times changed, so the next SaveIfDirty writes the file.
        _unsaved = true;
        Changed?.Invoke();
    }

    // ---- persistence (market.json) ----

    private sealed record Persist(List<MarketPriceRow> Prices, List<MarketOwnOrder> Orders, List<MarketTradeRow> Trades,
        Dictionary<string, DateTime> LastPush);

    /// <summary>
    /// Pending flags and hit counters are not written, so after a reload everything counts as
    /// already pushed.
    /// </summary>
    internal string Serialize() =>
        JsonSerializer.Serialize(new Persist(_prices.Values.ToList(), _orders.Values.ToList(), _trades.Values.ToList(), _lastPush));

    /// <summary>Restores saved rows as already pushed, so a restart sends nothing again.</summary>
    internal void LoadFrom(string json)
    {
        // A null result leaves state untouched; loaded entries overwrite matching keys and nothing
        // is cleared first.
        if (JsonSerializer.Deserialize<Persist>(json) is not { } p) return;
        foreach (var r in p.Prices ?? []) if (r.ItemTypeId is { Length: > 0 }) _prices[Key(r)] = r;
        // Strings that come back null from JSON are replaced by empty strings, matching what
        // ObserveOwnOrders stores.
        foreach (var o in p.Orders ?? []) _orders[o.Id] = o with { ItemTypeId = o.ItemTypeId ?? "", Side = o.Side ?? "", LocationId = o.LocationId ?? "", Expires = o.Expires ?? "" };
        foreach (var t in p.Trades ?? []) _trades[t.MailId] = t;
        foreach (var (k, v) in p.LastPush ?? []) _lastPush[k] = v;
        Changed?.Invoke();
    }

    /// <summary>Loads <see cref="AppPaths.Market"/> if present; a corrupt file is ignored.</summary>
    public void Load()
    {
        // Other exception types still propagate to the caller.
        try { if (File.Exists(AppPaths.Market)) LoadFrom(File.ReadAllText(AppPaths.Market)); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
    }

    public void SaveIfDirty()
    {
        // The flag is cleared before writing, so after a failed write the file is written again
        // only after the next change.
        if (!_unsaved) return;
        _unsaved = false;
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.Market, Serialize());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Debounced background push: runs <c>push</c> once <c>quiet</c> has passed since the last
/// <see cref="Poke"/> and at least <c>minGap</c> since the previous run, while <c>allowed()</c>
/// and <c>hasWork()</c> hold. A failed push stays due and is retried after <c>minGap</c>.
/// Market: 15 s quiet, 30 s gap.
/// </summary>
public sealed class SyncScheduler
{
    private readonly TimeSpan _quiet, _minGap;
    private readonly Func<bool> _allowed, _hasWork;
    private readonly Func<Task<bool>> _push;
    /// <summary>
    /// Starting at MinValue makes both time checks pass until the first Poke and the first run.
    /// </summary>
    private DateTime _lastChange = DateTime.MinValue, _lastRun = DateTime.MinValue;
    /// <summary>
    /// Blocks a new run while a push is still awaited, since the timer keeps ticking every second.
    /// </summary>
    private bool _running;
    private Avalonia.Threading.DispatcherTimer? _timer;

    public SyncScheduler(TimeSpan quiet, TimeSpan minGap, Func<bool> allowed, Func<bool> hasWork, Func<Task<bool>> push)
    {
        (_quiet, _minGap, _allowed, _hasWork, _push) = (quiet, minGap, allowed, hasWork, push);
    }

    /// <summary>Call on every change of the data to push (the feed's Changed).</summary>
    public void Poke(DateTime utcNow) => _lastChange = utcNow;

    /// <summary>
    /// Timing is checked first, so allowed and hasWork are called only once both intervals have
    /// passed.
    /// </summary>
    public bool IsDue(DateTime utcNow) =>
        !_running && utcNow - _lastChange >= _quiet && utcNow - _lastRun >= _minGap && _allowed() && _hasWork();

    /// <summary>
    /// The push's bool result is not read; a push that leaves work pending is simply due again once
    /// minGap has passed.
    /// </summary>
    public async Task TickAsync(DateTime utcNow)
    {
        if (!IsDue(utcNow)) return;
        _running = true;
        // Set before awaiting, so a throwing push also waits minGap before the next try.
        _lastRun = utcNow;
        try { await _push(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
        finally { _running = false; }
    }

    /// <summary>Ticks once a second on the UI thread.</summary>
    public void Start()
    {
        // Reuses an existing timer, so calling Start again does not add a second one; the returned
        // task of each tick is discarded.
        _timer ??= new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => _ = TickAsync(DateTime.UtcNow));
        _timer.Start();
    }

    /// <summary>
    /// Stops ticking without cancelling a push that is already running.
    /// </summary>
    public void Stop() => _timer?.Stop();
}
