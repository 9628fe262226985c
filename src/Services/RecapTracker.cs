using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Groups <see cref="RecapMetric"/> into sessions and activities and shapes them for
/// display + copy. Owns the period state machine; totals are driven by the readers.
/// </summary>
public sealed class RecapTracker
{
    private const int MaxActivities = 100;          // sanity cap on the activity list
    private const string AutoActivityName = "Auto"; // the baseline activity Start opens

    /// <summary>Metrics in display order. Drives table rows and per-activity snapshots.</summary>
    public static readonly IReadOnlyList<RecapMetric> AllMetrics = new[]
    {
        RecapMetric.Fame, RecapMetric.SilverLoot, RecapMetric.Silver,
        RecapMetric.ReSpec, RecapMetric.Might, RecapMetric.Favor,
        RecapMetric.FactionPoints, RecapMetric.FactionCoins,
    };

    public static string Label(RecapMetric m) => m switch
    {
        RecapMetric.Silver => "Silver (market)",
        RecapMetric.SilverLoot => "Silver (loot)",
        RecapMetric.Fame => "Fame",
        RecapMetric.Might => "Might",
        RecapMetric.Favor => "Favor",
        RecapMetric.FactionPoints => "Faction points",
        RecapMetric.FactionCoins => "Faction coins",
        RecapMetric.ReSpec => "ReSpec",
        _ => m.ToString(),
    };

    // Last observed running total per metric; a rise between observations becomes a gain.
    private readonly Dictionary<RecapMetric, double> _lastTotal = new();

    public bool RestoredLiveAsPaused { get; set; }

    private RecapState _state = RecapState.Idle;
    private RecapSession? _session;
    private DateTime? _sessionSince;       // open active stretch of the session (UTC)
    private DateTime? _activitySince;      // open active stretch of the active activity
    private string? _factionCity;          // current faction city from standing/currency events
    private bool _dirty;

    /// <summary>Injectable UTC clock for tests; defaults to DateTime.UtcNow.</summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public RecapTracker(bool load = true) { if (load) Load(); }

    // Gains and clocks only accrue while Recording.
    private bool Running => _state == RecapState.Recording;
    private RecapActivity? ActiveActivity =>
        _session is { ActiveActivityIndex: var i } && i >= 0 && i < _session.Activities.Count
            ? _session.Activities[i]
            : null;

    // ---------------- Recording entry points ----------------

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        foreach (var p in batch)
        {
            if (p.Kind != "EVENT" || p.Name.Length == 0) continue;
            switch (p.Name)
            {
                case "UpdateFame": ObserveFame(p.Parameters); break;
                case "UpdateMoney": ObserveFixTotal(RecapMetric.Silver, p.Parameters, 1); break;
                case "TakeSilver": ObserveTakeSilver(p.Parameters); break;
                case "UpdateReSpecPoints": ObserveReSpec(p.Parameters); break;
                case "UpdateFactionStanding": ObserveFactionStanding(p.Parameters); break;
                case "UpdateCurrency": ObserveFactionCurrency(p.Parameters); break;
                case "MightAndFavorReceivedEvent":
                    AddFixGain(RecapMetric.Might, p.Parameters, 1);
                    AddFixGain(RecapMetric.Favor, p.Parameters, 4);
                    break;
            }
        }
    }

    // Fixed-point /10000 running total under the given key; a rise becomes a gain.
    private void ObserveFixTotal(RecapMetric m, Dictionary<byte, object> p, byte key)
    {
        // Fixed-point values are scaled by 10000; a raw 1234500 becomes 123.45.
        if (p.GetValueOrDefault(key).ObjectToLong() is not { } raw) return;
        ObserveTotal(m, raw / 10000.0);
    }
    // Key 2 = base fame, key 10 = additional fame (ignored when sent as an array), key 1 = running total.
    // Without base or additional fame the event is treated as a plain running total.
    private void ObserveFame(Dictionary<byte, object> p)
    {
        var baseFame = p.GetValueOrDefault(2).ObjectToLong() is { } rawBase ? rawBase / 10000.0 : 0;
        var additionalFame = p.GetValueOrDefault(10) is Array ? 0d : (p.GetValueOrDefault(10).ObjectToLong() is { } rawAdditional ? rawAdditional / 10000.0 : 0);
        // With neither base nor additional fame the event is only a running total; this keeps a
        // bare total from being lost.
        if (baseFame <= 0 && additionalFame <= 0) { ObserveFixTotal(RecapMetric.Fame, p, 1); return; }

        // Key 5 flags premium: +50% of the base fame.
        var premiumBonus = p.GetValueOrDefault(5).ObjectToBool() ? baseFame * 0.5 : 0;
        var eventBonus = 1.0;
        if (p.GetValueOrDefault(17) is float rawEventMultiplier)
        {
            // Key 17 carries only the extra multiplier (0.1 maps to 1.1), not the final value.
            eventBonus = 1 + rawEventMultiplier;
            // A zero or negative extra multiplier leaves eventBonus at 1, so only a positive key 17
            // (a bonus period) scales the fame.
            if (rawEventMultiplier <= 0) eventBonus = 1;
        }
        // Example: base 100, premium set, additional 20, key 17 = 0 gives (100 + 50 + 20) * 1 =
        // 170.
        var pve = (baseFame + premiumBonus + additionalFame) * eventBonus;
        if (pve > 0) AddGain(RecapMetric.Fame, pve);
        // Key 1 resets the baseline without adding a gain, so a later UpdateMoney-style total path
        // would not double count this fame.
        if (p.GetValueOrDefault(1).ObjectToLong() is { } runningTotal)
            _lastTotal[RecapMetric.Fame] = runningTotal / 10000.0;
    }

    // Loot silver: received (key 3) minus tax (key 5), fixed-point /10000. A missing tax
    // counts as 0, so the full key 3 is taken. Lands on SilverLoot only.
    private void ObserveTakeSilver(Dictionary<byte, object> p)
    {
        var received = p.GetValueOrDefault(3).ObjectToLong() ?? 0;
        var tax = p.GetValueOrDefault(5).ObjectToLong() ?? 0;
        // Example: received 50000, tax 10000 gives (50000 - 10000) / 10000 = 4 silver.
        var amount = (received - tax) / 10000.0;
        if (amount > 0) AddGain(RecapMetric.SilverLoot, amount);
    }

    private void ObserveFactionStanding(Dictionary<byte, object> p)
    {
        if (StandingCity(p.GetValueOrDefault(0).ObjectToByte()) is { Length: > 0 } city) _factionCity = city;
        // Keys 1 and 2 are summed before scaling; either missing counts as 0.
        var points = (p.GetValueOrDefault(1).ObjectToLong() ?? 0) + (p.GetValueOrDefault(2).ObjectToLong() ?? 0);
        if (points > 0) AddGain(RecapMetric.FactionPoints, points / 10000.0);
    }

    private void ObserveFactionCurrency(Dictionary<byte, object> p)
    {
        if (CurrencyCity(p.GetValueOrDefault(2).ObjectToByte()) is { Length: > 0 } city) _factionCity = city;
        if (p.GetValueOrDefault(3).ObjectToLong() is { } raw && raw > 0)
            AddGain(RecapMetric.FactionCoins, raw / 10000.0);
    }

    private static string StandingCity(byte id) => id switch
    {
        1 => "Martlock", 2 => "Lymhurst", 3 => "Bridgewatch",
        4 => "Fort Sterling", 5 => "Thetford", 6 => "Caerleon", _ => "",
    };

    // UpdateCurrency uses a different city order than the standing event.
    private static string CurrencyCity(byte id) => id switch
    {
        1 => "Lymhurst", 2 => "Martlock", 3 => "Fort Sterling",
        4 => "Bridgewatch", 5 => "Thetford", 6 => "Caerleon", _ => "",
    };

    // UpdateReSpecPoints: param 0 = [type, postTotal]; divide /10000 and feed the running total.
    private void ObserveReSpec(Dictionary<byte, object> p)
    {
        if (p.GetValueOrDefault(0) is not Array a || a.Length < 2) return;
        if (a.GetValue(1).ObjectToLong() is not { } raw) return;
        ObserveTotal(RecapMetric.ReSpec, raw / 10000.0);
    }

    private void AddFixGain(RecapMetric m, Dictionary<byte, object> p, byte key)
    {
        if (p.GetValueOrDefault(key).ObjectToLong() is { } raw && raw > 0) AddGain(m, raw / 10000.0);
    }

    // Update _lastTotal and turn a positive change into a gain.
    private void ObserveTotal(RecapMetric m, double currentTotal)
    {
        // The first observation only seeds the baseline, so a total already held when tracking
        // begins never counts as a gain.
        if (_lastTotal.TryGetValue(m, out var last))
        {
            // The baseline moves even when the total falls (spending), so a later rise is measured
            // from the lower value.
            _lastTotal[m] = currentTotal;
            var delta = currentTotal - last;
            if (delta > 0) AddGain(m, delta);
        }
        else
        {
            _lastTotal[m] = currentTotal;
        }
    }

    private void AddGain(RecapMetric m, double amount)
    {
        // Gains seen while Paused, Stopped or Idle are dropped, not queued; the running-total
        // baselines still move in ObserveTotal.
        if (!Running || _session is null || amount <= 0) return;
        _session.Totals[m] = _session.Totals.GetValueOrDefault(m) + amount;
        // With ActiveActivityIndex -1 only the session total grows.
        if (ActiveActivity is { } a) a.Totals[m] = a.Totals.GetValueOrDefault(m) + amount;
        _dirty = true;
    }

    // ---------------- User controls ----------------

    public void Start()
    {
        // A live session is never replaced; Start only opens a new session from Idle or Stopped,
        // discarding the stopped one.
        if (_state is RecapState.Recording or RecapState.Paused) return;
        _session = new RecapSession { StartedUtc = Now() };
        _state = RecapState.Recording;
        _session.Activities.Add(new RecapActivity { Name = AutoActivityName });
        _session.ActiveActivityIndex = 0;
        StartClocks();
        _dirty = true;
    }

    public void Pause()
    {
        if (_state != RecapState.Recording) return;
        // Accrue must run before the state change, since StartClocks and the open stretch depend
        // on Running.
        Accrue();
        _state = RecapState.Paused;
        _dirty = true;
    }

    public void Resume()
    {
        if (_state != RecapState.Paused) return;
        _state = RecapState.Recording;
        StartClocks();
        _dirty = true;
    }

    // Stop freezes the totals so they can be copied/saved; the session closes.
    public void Stop()
    {
        if (_state is RecapState.Idle or RecapState.Stopped || _session is null) return;
        Accrue();
        _state = RecapState.Stopped;
        _session.StoppedUtc = Now();
        _dirty = true;
    }

    public void StartActivity(string name)
    {
        if (_session is null || _state is RecapState.Idle or RecapState.Stopped) return;
        name = name.Trim();
        // Empty names and a 101st activity are silently ignored.
        if (name.Length == 0 || _session.Activities.Count >= MaxActivities) return;
        // Accrue runs before the index changes, so the closing stretch is credited to the outgoing
        // activity.
        Accrue();
        _session.Activities.Add(new RecapActivity { Name = name });
        _session.ActiveActivityIndex = _session.Activities.Count - 1;
        StartClocks();
        _dirty = true;
    }

    /// <summary>Switch which activity accrues; -1 = Idle (session time only). Closes the open stretch first.</summary>
    public void SwitchActivity(int index)
    {
        if (_session is null || _state is RecapState.Idle or RecapState.Stopped) return;
        // -1 is accepted as the idle choice; any other out-of-range index is ignored.
        if (index < -1 || index >= _session.Activities.Count) return;
        Accrue();
        _session.ActiveActivityIndex = index;
        StartClocks();
        _dirty = true;
    }

    // ---------------- Time accrual ----------------

    // Close the open session stretch and the open activity stretch. Called at every
    // boundary (period change, activity switch/start) so no wall time is dropped or
    // double counted across a switch.
    private void Accrue()
    {
        var now = Now();
        // Math.Max guards against a clock moving backwards producing negative time.
        if (_sessionSince is { } s && _session is { } sess) sess.ActiveSeconds += Math.Max(0, (now - s).TotalSeconds);
        if (_activitySince is { } a && ActiveActivity is { } act) act.ActiveSeconds += Math.Max(0, (now - a).TotalSeconds);
        _sessionSince = null;
        _activitySince = null;
    }

    // Open the active stretches while Running: the session clock always, the activity
    // clock only when an activity is selected. Otherwise both stay closed.
    private void StartClocks()
    {
        if (!Running)
        {
            _sessionSince = null;
            _activitySince = null;
            return;
        }
        var now = Now();
        _sessionSince = now;
        // The session clock runs even with no activity selected, so session time can exceed the
        // sum of activity times.
        _activitySince = ActiveActivity is null ? null : now;
    }

    // ---------------- Read model for the UI ----------------

    public RecapState State => _state;
    public bool IsRecording => _state == RecapState.Recording;
    public bool IsPaused => _state == RecapState.Paused;
    public bool SessionLive => _state is RecapState.Recording or RecapState.Paused;
    public bool CanStart => _state is RecapState.Idle or RecapState.Stopped;
    public bool HasSession => _session is not null;

    // Active seconds for the (possibly open) session — includes the running clock so the
    // UI can poll it without waiting for an event to trigger an accrual.
    public double SessionActiveSeconds =>
        _session is null
            ? 0
            : _session.ActiveSeconds + (_sessionSince is { } since ? Math.Max(0, (Now() - since).TotalSeconds) : 0);

    private double ActivitySeconds(int idx)
    {
        if (_session is not { } s || idx < 0 || idx >= s.Activities.Count) return 0;
        // Only the active activity has an open stretch; others report their stored seconds.
        var open = idx == s.ActiveActivityIndex && _activitySince is { } a ? Math.Max(0, (Now() - a).TotalSeconds) : 0;
        return s.Activities[idx].ActiveSeconds + open;
    }

    public double SessionTotal(RecapMetric m) => _session?.Totals.GetValueOrDefault(m) ?? 0;
    public double SessionPerHour(RecapMetric m) => PerHour(SessionTotal(m), SessionActiveSeconds);
    /// <summary>
    /// Below one active second the rate is 0, so a fresh session does not show a huge or infinite
    /// rate.
    /// </summary>
    private static double PerHour(double total, double seconds) => seconds >= 1 ? total * 3600 / seconds : 0;

    /// <summary>
    /// Market silver is shown net of loot silver and floored at 0, e.g. Silver 500 with SilverLoot
    /// 120 shows 380.
    /// </summary>
    private static double Display(RecapMetric m, IReadOnlyDictionary<RecapMetric, double> totals) =>
        m == RecapMetric.Silver
            ? Math.Max(0, totals.GetValueOrDefault(RecapMetric.Silver) - totals.GetValueOrDefault(RecapMetric.SilverLoot))
            : totals.GetValueOrDefault(m);

    public static string FormatDuration(double seconds)
    {
        var s = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return s.TotalHours >= 1
            ? $"{(int)s.TotalHours}h {s.Minutes:00}m {s.Seconds:00}s"
            : $"{s.Minutes:00}m {s.Seconds:00}s";
    }

    public RecapSnapshot Snapshot()
    {
        var sessionSeconds = SessionActiveSeconds;
        var activeIdx = _session?.ActiveActivityIndex ?? -1;
        var activityActiveSeconds = ActivitySeconds(activeIdx);
        var rows = new List<RecapMetricRow>(AllMetrics.Count);
        foreach (var m in AllMetrics)
        {
            var total = _session is { } s ? Display(m, s.Totals) : 0;
            // The bang is backed by activeIdx >= 0, which ActiveActivityIndex only reaches with a
            // session present.
            var activityTotal = activeIdx >= 0 ? Display(m, _session!.Activities[activeIdx].Totals) : 0;
            // Per-hour basis is uniform: session active seconds for session totals, the active
            // activity's seconds for activity totals.
            rows.Add(new RecapMetricRow(
                m,
                Label(m),
                total,
                PerHour(total, sessionSeconds),
                activityTotal,
                PerHour(activityTotal, activityActiveSeconds)));
        }
        // Per-activity rollups mirror the flat AllMetrics shape.
        var activities = new List<RecapActivitySnapshot>();
        if (_session is { } sa)
        {
            for (var i = 0; i < sa.Activities.Count; i++)
            {
                var a = sa.Activities[i];
                var secs = ActivitySeconds(i);
                var amts = AllMetrics.Select(m => (m, amount: Display(m, a.Totals), perHour: PerHour(Display(m, a.Totals), secs))).ToList();
                activities.Add(new RecapActivitySnapshot(i, a.Name, i == sa.ActiveActivityIndex, secs, amts));
            }
        }
        return new RecapSnapshot(_state, ActiveActivity?.Name, sessionSeconds, _session?.StartedUtc, _session?.StoppedUtc, rows, activities, _factionCity);
    }

    /// <summary>Plain text of the session + every activity, for the Copy button.</summary>
    public string CopyText()
    {
        var snap = Snapshot();
        var sb = new StringBuilder();
        sb.AppendLine($"VELDERO recap ({snap.State})");
        if (snap.StartedUtc is { } st) sb.AppendLine($"Started {st.ToLocalTime():yyyy-MM-dd HH:mm}" + (snap.StoppedUtc is { } so ? $"  stopped {so.ToLocalTime():HH:mm}" : ""));
        if (snap.FactionCity is { Length: > 0 } city) sb.AppendLine($"Faction city: {city}");
        sb.AppendLine($"Session (active {FormatDuration(snap.SessionActiveSeconds)})");
        foreach (var r in snap.Metrics) sb.AppendLine($"  {r.Label,-16} {N(r.SessionTotal),15}   {N(r.SessionPerHour),15}/h");
        if (snap.Activities.Count > 0)
        {
            sb.AppendLine("Activities:");
            foreach (var act in snap.Activities)
            {
                sb.AppendLine($"  {act.Name} (active {FormatDuration(act.ActiveSeconds)})");
                foreach (var (m, amount, perHour) in act.Metrics)
                    sb.AppendLine($"    {Label(m),-16} {N(amount),15}   {N(perHour),15}/h");
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Invariant culture keeps group separators the same on every machine, e.g. 12345.6 becomes
    /// "12,346".
    /// </summary>
    private static string N(double v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    // ---------------- Persistence ----------------

    public void SaveIfDirty()
    {
        if (!_dirty) return;
        // The flag is cleared before writing, so a failed write is not retried until the next
        // change.
        _dirty = false;
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.Recap, Serialize());
        }
        catch
        {
            // best-effort; recap is non-load-bearing
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    internal string Serialize() => JsonSerializer.Serialize(new RecapPersist(_state, _session), JsonOpts);

    private void Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Recap)) return;
            LoadFrom(File.ReadAllText(AppPaths.Recap));
        }
        catch
        {
            // An unreadable or corrupt file leaves the tracker Idle with no session.
            _session = null;
            _state = RecapState.Idle;
        }
    }

    internal void LoadFrom(string json)
    {
        var p = JsonSerializer.Deserialize<RecapPersist>(json, JsonOpts);
        if (p is null) return;
        _session = p.Session;
        if (_session is not null)
        {
            // Missing collections in older or partial JSON are replaced, so later code can index
            // them without null checks.
            _session.Totals ??= new Dictionary<RecapMetric, double>();
            _session.Activities ??= new List<RecapActivity>();
            foreach (var a in _session.Activities) a.Totals ??= new Dictionary<RecapMetric, double>();
        }
        // A live (Recording/Paused) session restores Paused until the flow re-arms capture.
        _state = p.State is RecapState.Recording or RecapState.Paused && _session is not null
            ? RecapState.Paused
            : p.State == RecapState.Stopped && _session is not null
                ? RecapState.Stopped
                : RecapState.Idle;
        // Tells the caller that a live session was restored as Paused.
        RestoredLiveAsPaused = p.State is RecapState.Recording or RecapState.Paused && _session is not null;
    }
}
