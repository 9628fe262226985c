/*
 * Turns island packets into per-island timer rows and summaries. OnPacketBatch first counts each
 * handled packet name for diagnostics; when the batch is accepted, it hands each packet to a
 * handler that updates the current island's IslandRecord. Building packets are cached as seeds (by
 * island GUID and object id) and houses (by island GUID and laborer name), so farmable and laborer
 * packets can take their crop name, tier and position from them whichever order they arrive in.
 * Harvest requests wait by correlation value until their response arrives. After every change
 * Rebuild recomputes the sorted summaries under the lock, then Raise fires Changed and restarts
 * the three-second save timer.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Island crop, pasture and laborer timers from the island packets, kept per island instance
/// (GUID). Batches count only while enabled, recording, on an island and with a known GUID.
/// Not thread-safe for batches: feed it from one thread (the UI thread); Changed fires there.
/// With a store path the tracked islands are loaded from it and saved to it a few seconds after
/// a change; the parameterless feed keeps everything in memory.
/// </summary>
public sealed partial class IslandTimersFeed
{
    /// <summary>
    /// The default growth length, used whenever a unique name has no entry in Cycles; it turns an
    /// elapsed duration into a ready time and decides how long a focus mark stays live.
    /// </summary>
    static readonly TimeSpan CropCycle = TimeSpan.FromHours(22);
    /// <summary>
    /// Overrides by unique name: T8_FARM_OX_ANIMAL takes 52 hours, so its focus mark stays live 52
    /// hours instead of 22.
    /// </summary>
    static readonly Dictionary<string, TimeSpan> Cycles = new() { ["T8_FARM_OX_ANIMAL"] = TimeSpan.FromHours(52) };
    /// <summary>
    /// Only these names are counted as candidates, and a batch holding none of them changes no
    /// record; the dispatch switch in OnPacketBatch has one case per name.
    /// </summary>
    static readonly HashSet<string> Handled = new()
    {
        "FarmableObjectInfo", "NewBuilding", "LaborerObjectInfo", "LaborerObjectJobInfo", "BoostFarmable", "FarmableHarvest",
    };
    /// <summary>
    /// Near compares each axis separately, so "same spot" is a square of half-width 5 world units
    /// for houses and laborers, and 0.5 for focus marks.
    /// </summary>
    const float SameSpot = 5f, FocusEpsilon = 0.5f;
    /// <summary>
    /// Each island keeps only its newest 100 harvests.
    /// </summary>
    const int HarvestCap = 100;

    /// <summary>
    /// Built from a NewBuilding whose unique name matches SeedRx; PlotKey comes from key 2, or 0
    /// when absent.
    /// </summary>
    sealed record Seed(string Unique, long PlotKey, float? X, float? Y);
    /// <summary>
    /// Tier reads like "T4 Name Part" for a unique name T4_LABOURER_NAME_PART.
    /// </summary>
    sealed record House(string Tier, float? X, float? Y);

    /// <summary>
    /// Guards every dictionary below and the rebuild of _islands, since CandidateStatuses, PlotsFor
    /// and HarvestsFor can be called from other threads.
    /// </summary>
    readonly object _gate = new();
    readonly Dictionary<string, IslandRecord> _records = new();
    /// <summary>
    /// Keyed by island GUID as well as object id, so ids from different islands never collide; an
    /// island's seeds are dropped when it is re-entered.
    /// </summary>
    readonly Dictionary<(string Guid, long Id), Seed> _seeds = new();
    /// <summary>
    /// Keyed by the laborer's full name as built from the building packet, which OnLaborer rebuilds
    /// in the same way.
    /// </summary>
    readonly Dictionary<(string Guid, string Name), House> _houses = new();
    /// <summary>
    /// Maps the correlation value at key 255 to the island and tile of a harvest request; the
    /// matching response removes the entry.
    /// </summary>
    readonly Dictionary<long, (string Guid, long Id)> _harvestRequests = new();
    readonly Dictionary<string, IslandCandidateStatus> _candidates = new();
    readonly string? _path;
    Timer? _saveTimer;
    /// <summary>
    /// GUID of the island of the last accepted batch; a batch for a GUID that differs from it
    /// counts as an entry.
    /// </summary>
    string? _inside;
    /// <summary>
    /// Rebuild replaces this list whole rather than editing it, so a list already handed out
    /// through Islands is never modified later.
    /// </summary>
    IReadOnlyList<IslandSummary> _islands = [];

    public bool Enabled { get; set; }
    public bool RecordingPaused { get; set; }
    public bool CurrentIsIsland { get; set; }
    public string CurrentInstanceGuid { get; set; } = "";
    public string CurrentClusterName { get; set; } = "";
    public string? CurrentClusterType { get; set; }

    public event Action? Changed;

    /// <summary>Summaries, soonest ready first; islands without a timer last.</summary>
    public IReadOnlyList<IslandSummary> Islands => _islands;

    /// <summary>Island packet names seen (accepted or not), for the diagnostics list.</summary>
    public IReadOnlyList<IslandCandidateStatus> CandidateStatuses
    {
        // Returns a sorted copy taken under the lock, so the caller can enumerate it while batches
        // keep arriving.
        get { lock (_gate) return _candidates.Values.OrderBy(c => c.Name).ToList(); }
    }

    public IslandTimersFeed() { }

    /// <summary>
    /// Records with an empty GUID are skipped and a later duplicate GUID overwrites an earlier one.
    /// Rebuild runs even after a failed read, so Islands is ready before the first batch.
    /// </summary>
    public IslandTimersFeed(string storePath)
    {
        _path = storePath;
        try
        {
            if (File.Exists(storePath) && JsonSerializer.Deserialize<List<IslandRecord>>(File.ReadAllText(storePath)) is { } list)
                foreach (var r in list.Where(r => r.InstanceGuid.Length > 0)) _records[r.InstanceGuid] = r;
        }
        catch (Exception) { /* unreadable store: start empty */ }
        Rebuild();
    }

    /// <summary>
    /// The cluster hand-off: location id (an island's names ISLAND, e.g. ISLAND-PLAYER-SWAMP-0002f or
    /// 0000-HOME-ISLAND), instance GUID and display name.
    /// </summary>
    public void SetCluster(string locationId, string instanceGuid, string name)
    {
        // The full location id is kept; Summarize later splits it into biome and guild flag with
        // ParseClusterType.
        CurrentClusterType = locationId;
        // The test is a case-insensitive substring, so 0000-HOME-ISLAND counts as an island even
        // though ParseClusterType maps it to (null, false).
        CurrentIsIsland = locationId.Contains("ISLAND", StringComparison.OrdinalIgnoreCase);
        CurrentInstanceGuid = instanceGuid;
        CurrentClusterName = name;
    }

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        bool any = false;
        // Counting comes before the enabled, paused and island checks, so the diagnostics list
        // names even while recording is off.
        lock (_gate)
        {
            foreach (var p in batch)
                if (Handled.Contains(p.Name))
                {
                    any = true;
                    var old = _candidates.GetValueOrDefault(p.Name);
                    _candidates[p.Name] = new IslandCandidateStatus(p.Name, p.Code, (old?.Hits ?? 0) + 1, p.Utc);
                }
        }
        // A batch off the islands marks the island as left; the next accepted batch is an entry.
        if (!CurrentIsIsland) { _inside = null; return; }
        // Even when nothing handled is in the batch, a batch off the islands has already cleared
        // _inside above.
        if (!any || !Enabled || RecordingPaused || string.IsNullOrEmpty(CurrentInstanceGuid)) return;
        var guid = CurrentInstanceGuid;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // A first visit creates a tracked record. A revisit after leaving prunes restored rows
            // and this island's seeds, because the game sends them again under new ids.
            if (!_records.TryGetValue(guid, out var rec))
                _records[guid] = rec = new IslandRecord { InstanceGuid = guid, Tracked = true, FirstSeenUtc = now };
            else if (_inside != guid)
            {
                PruneRestoredPlotsOnEntry(rec);
                foreach (var k in _seeds.Keys.Where(k => k.Guid == guid).ToList()) _seeds.Remove(k);
            }
            _inside = guid;
            rec.LastVisitedUtc = now;
            // AutoName is taken from the first non-empty cluster name and then kept, while
            // ClusterType follows the latest hand-off.
            if (rec.AutoName is null && CurrentClusterName.Length > 0) rec.AutoName = CurrentClusterName;
            if (!string.IsNullOrEmpty(CurrentClusterType)) rec.ClusterType = CurrentClusterType;
            // Packets are handled in batch order; a NewBuilding ahead of its FarmableObjectInfo
            // lets the farmable find its seed at once, and OnBuilding fixes up the reverse order.
            foreach (var p in batch)
            {
                switch (p.Name)
                {
                    case "FarmableObjectInfo": OnFarmable(rec, p); break;
                    case "NewBuilding": OnBuilding(rec, p); break;
                    case "LaborerObjectInfo": OnLaborer(rec, p); break;
                    case "LaborerObjectJobInfo": OnJob(rec, p); break;
                    case "BoostFarmable": OnBoost(rec, p); break;
                    case "FarmableHarvest": OnHarvest(rec, p); break;
                }
            }
            Rebuild();
        }
        // Raised outside the lock, so Changed handlers and the save timer run without _gate held.
        Raise();
    }

    public IReadOnlyList<IslandTimer> PlotsFor(string guid)
    {
        // Returns a copy; an unknown GUID gives an empty list.
        lock (_gate) return _records.TryGetValue(guid, out var r) ? r.Plots.Values.ToList() : [];
    }

    public IReadOnlyList<IslandHarvest> HarvestsFor(string guid)
    {
        lock (_gate) return _records.TryGetValue(guid, out var r) ? r.Harvests.ToList() : [];
    }

    public void SetTracked(string guid, bool tracked) => Edit(guid, r => r.Tracked = tracked);
    /// <summary>
    /// A blank name clears it, so the summary falls back to AutoName and then to "Island " plus the
    /// first eight GUID characters.
    /// </summary>
    public void Rename(string guid, string name) => Edit(guid, r => r.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim());
    /// <summary>"" clears the manual owner, so the detected owner shows again.</summary>
    public void SetOwner(string guid, string owner) => Edit(guid, r => r.OwnerOverride = string.IsNullOrWhiteSpace(owner) ? null : owner.Trim());

    public void Delete(string guid)
    {
        lock (_gate)
        {
            // An unknown GUID changes nothing and raises no event; the deletion reaches the store
            // at the next save.
            if (!_records.Remove(guid)) return;
            if (_inside == guid) _inside = null;
            Rebuild();
        }
        Raise();
    }

    /// <summary>Writes the tracked islands to the store path now (no-op without one).</summary>
    public void Save()
    {
        if (_path is null) return;
        string json;
        // Serialized under the lock and written outside it; untracked records are left out, so
        // they are gone after a restart.
        lock (_gate) json = JsonSerializer.Serialize(_records.Values.Where(r => r.Tracked).ToList());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, json);
        }
        catch (Exception) { /* best effort; the next change retries */ }
    }

    /// <summary>
    /// An unknown GUID runs no change, no rebuild and no event.
    /// </summary>
    void Edit(string guid, Action<IslandRecord> change)
    {
        lock (_gate)
        {
            if (!_records.TryGetValue(guid, out var r)) return;
            change(r);
            Rebuild();
        }
        Raise();
    }

    void Raise()
    {
        Changed?.Invoke();
        if (_path is null) return;
        // The timer is created on first use. Change(3000, Infinite) restarts the countdown each
        // time, so a burst of changes saves once, three seconds after the last, on a pool thread.
        _saveTimer ??= new Timer(_ => Save());
        _saveTimer.Change(3000, Timeout.Infinite);
    }

    // ---- packets -------------------------------------------------------------

    void OnFarmable(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } id) return;
        var seed = _seeds.GetValueOrDefault((rec.InstanceGuid, id));
        rec.Plots.TryGetValue(id, out var old);
        var cycle = CycleFor(seed?.Unique);
        // A float or double at key 12 marks a pasture; the fourth ready-time case below marks one
        // too.
        bool pasture = p.GetValueOrDefault(12) is float or double;
        DateTime? ready = null;
        // Ready time, first case that applies: absolute ticks at key 13; elapsed key 4 and
        // timestamp key 5; start (last of key 11) plus duration (last of key 10); elapsed key 1
        // and timestamp key 2. With a 22-hour cycle, one hour elapsed (36,000,000 units) and a
        // timestamp of 10:00 give 07:00 the next day.
        if (At(p.GetValueOrDefault(13)) is { } abs) ready = abs;
        else if (Duration(p.GetValueOrDefault(4)) is { } el && At(p.GetValueOrDefault(5)) is { } ts) ready = ts + (cycle - el);
        else if (Last(p.GetValueOrDefault(11)) is { } st && At(st) is { } start && Duration(Last(p.GetValueOrDefault(10))) is { } dur) ready = start + dur;
        else if (Duration(p.GetValueOrDefault(1)) is { } el2 && At(p.GetValueOrDefault(2)) is { } ts2) { ready = ts2 + (cycle - el2); pasture = true; }
        // Key 7 gives the text after its last underscore, so X_Y_PUMPKIN reads "Pumpkin"; next
        // come the seed's crop name, the old label, and then a generic label.
        var label = (p.GetValueOrDefault(7) is string s && s.Length > 0 ? Title(s[(s.LastIndexOf('_') + 1)..]) : null)
            ?? (seed is not null ? CropName(seed.Unique) : null) ?? old?.Label ?? (pasture ? "Pasture" : "Crop");
        // A pasture with 0.75 at key 12 reads "feed 75%"; a crop shows its seed's tier, such as
        // "T4".
        var detail = pasture
            ? (p.GetValueOrDefault(12) is float or double ? $"feed {Convert.ToDouble(p.GetValueOrDefault(12)) * 100:0}%" : "feed")
            : seed is not null ? TierOf(seed.Unique) : "";
        // An existing row keeps its focus flag; only a new row with a positioned seed consults the
        // stored focus marks.
        bool focused = old?.Focused ?? (seed is { X: { } x, Y: { } y } && ReapplyFocus(rec, x, y, seed.Unique, pk.Utc));
        rec.Plots[id] = new IslandTimer(id, pasture ? IslandTimerKind.Pasture : IslandTimerKind.Crop, label, detail, ready, pk.Utc)
        {
            PlotKey = seed?.PlotKey ?? old?.PlotKey ?? 0,
            PosX = seed?.X ?? old?.PosX,
            PosY = seed?.Y ?? old?.PosY,
            Focused = focused,
        };
    }

    void OnBuilding(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        // The owner is taken even from a packet whose id or unique name is missing.
        if (p.GetValueOrDefault(11) is string { Length: > 0 } owner) rec.Owner = owner;
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } id || p.GetValueOrDefault(3) is not string uname) return;
        var (x, y) = Pos(p.GetValueOrDefault(4));
        var guid = rec.InstanceGuid;
        if (SeedRx().IsMatch(uname))
        {
            var seed = new Seed(uname, p.GetValueOrDefault(2).ObjectToLong() ?? 0, x, y);
            _seeds[(guid, id)] = seed;
            // A crop or pasture row that arrived before its building is relabelled and positioned
            // now, keeping its focus when it already has one.
            if (rec.Plots.TryGetValue(id, out var t) && t.Kind is IslandTimerKind.Crop or IslandTimerKind.Pasture)
                rec.Plots[id] = t with
                {
                    Label = CropName(uname), PlotKey = seed.PlotKey, PosX = x ?? t.PosX, PosY = y ?? t.PosY,
                    Focused = t.Focused || (x is { } fx && y is { } fy && ReapplyFocus(rec, fx, fy, uname, pk.Utc)),
                };
        }
        else if (LaborerRx().Match(uname) is { Success: true } m)
        {
            // Keys 13 and 14 are joined and trimmed, so a missing part leaves one word, and two
            // missing leave an empty name.
            var name = $"{p.GetValueOrDefault(13) as string} {p.GetValueOrDefault(14) as string}".Trim();
            var house = new House($"T{m.Groups[1].Value} {Title(m.Groups[2].Value)}", x, y);
            // Other laborers and houses within 5 units are evicted first, so a nameless house
            // still clears its spot even though it is not stored.
            if (x is { } hx && y is { } hy)
            {
                // A new laborer's house on an occupied spot replaces the laborer who lived there.
                foreach (var t in rec.Plots.Where(kv => kv.Value.Kind == IslandTimerKind.Laborer && kv.Value.Label != name && Near(kv.Value.PosX, kv.Value.PosY, hx, hy)).ToList())
                    rec.Plots.Remove(t.Key);
                foreach (var k in _houses.Where(kv => kv.Key.Guid == guid && kv.Key.Name != name && Near(kv.Value.X, kv.Value.Y, hx, hy)).Select(kv => kv.Key).ToList())
                    _houses.Remove(k);
            }
            if (name.Length == 0) return;
            _houses[(guid, name)] = house;
            // Existing rows of this laborer take the house's tier and, when it has one, its
            // position.
            foreach (var kv in rec.Plots.Where(kv => kv.Value.Kind == IslandTimerKind.Laborer && kv.Value.Label == name).ToList())
                rec.Plots[kv.Key] = kv.Value with { Tier = house.Tier, PosX = x ?? kv.Value.PosX, PosY = y ?? kv.Value.PosY };
        }
    }

    void OnLaborer(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } id) return;
        var name = $"{p.GetValueOrDefault(1) as string} {p.GetValueOrDefault(2) as string}".Trim();
        rec.Plots.TryGetValue(id, out var old);
        // The same laborer under a new object id (an upgrade or a re-send) replaces the old row.
        var same = rec.Plots.Values.Where(t => t.Kind == IslandTimerKind.Laborer && t.ObjectId != id && name.Length > 0 && t.Label == name).ToList();
        foreach (var t in same) rec.Plots.Remove(t.ObjectId);
        var prev = old ?? same.FirstOrDefault();
        var house = _houses.GetValueOrDefault((rec.InstanceGuid, name));
        // Return time from key 8; At gives null when the key is absent or out of range.
        var back = At(p.GetValueOrDefault(8));
        // A job once seen is latched: a later packet without key 8 keeps it.
        bool job = back is not null || prev?.HasActiveJob == true;
        // Ready time: the new return time, else the previous one while the job is latched, else
        // null.
        rec.Plots[id] = new IslandTimer(id, IslandTimerKind.Laborer, name.Length > 0 ? name : prev?.Label ?? "Laborer",
            job ? "on job" : "at home", back ?? (job ? prev?.ReadyAtUtc : null), pk.Utc)
        {
            HasActiveJob = job,
            JournalItemId = prev?.JournalItemId ?? 0,
            PlotKey = prev?.PlotKey ?? 0,
            PosX = house?.X ?? prev?.PosX,
            PosY = house?.Y ?? prev?.PosY,
            Tier = house?.Tier ?? prev?.Tier,
        };
    }

    void OnJob(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        // Only a known laborer row is updated, and only when key 1 is true; key 2 is cast to int
        // as the journal item id.
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } id || !rec.Plots.TryGetValue(id, out var t) || t.Kind != IslandTimerKind.Laborer) return;
        if (!p.GetValueOrDefault(1).ObjectToBool()) return;
        rec.Plots[id] = t with
        {
            HasActiveJob = true, Detail = "on job",
            ReadyAtUtc = At(p.GetValueOrDefault(5)) ?? t.ReadyAtUtc,
            JournalItemId = (int)(p.GetValueOrDefault(2).ObjectToLong() ?? t.JournalItemId),
        };
    }

    void OnBoost(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        // The object id is at key 3. A focus mark is stored only when the row has a position and a
        // seed exists, dated from key 6 or else the packet time.
        if (p.GetValueOrDefault(3).ObjectToLong() is not { } id || !rec.Plots.TryGetValue(id, out var t)) return;
        rec.Plots[id] = t with { Focused = true };
        if (t is { PosX: { } x, PosY: { } y } && _seeds.GetValueOrDefault((rec.InstanceGuid, id)) is { } seed)
            AddFocusMark(rec, x, y, seed.Unique, At(p.GetValueOrDefault(6)) ?? pk.Utc);
    }

    void OnHarvest(IslandRecord rec, CapturedPacket pk)
    {
        var p = pk.Parameters;
        // Requests carry the tile at key 0 and are matched to responses by the value at key 255;
        // the response is filed on the island named in the request.
        if (p.GetValueOrDefault(255).ObjectToLong() is not { } corr) return;
        if (pk.Kind == "REQUEST")
        {
            if (p.GetValueOrDefault(0).ObjectToLong() is { } tile) _harvestRequests[corr] = (rec.InstanceGuid, tile);
            return;
        }
        if (pk.Kind != "RESPONSE" || !_harvestRequests.Remove(corr, out var req) || !_records.TryGetValue(req.Guid, out var r)) return;
        var items = (p.GetValueOrDefault(0) as System.Collections.IEnumerable)?.OfType<string>().ToArray() ?? [];
        var counts = (p.GetValueOrDefault(1) as System.Collections.IEnumerable)?.Cast<object>().Select(o => (int)(o.ObjectToLong() ?? 0)).ToArray() ?? [];
        r.Plots.TryGetValue(req.Id, out var t);
        r.Harvests.Add(new IslandHarvest(req.Id, t?.PlotKey ?? 0, t?.PosX, t?.PosY, pk.Utc, items, counts));
        // At 101 entries the oldest one, at index 0, is removed, leaving 100.
        if (r.Harvests.Count > HarvestCap) r.Harvests.RemoveRange(0, r.Harvests.Count - HarvestCap);
        // The harvested tile stays empty until replanted; its focus mark goes with it.
        r.Plots.Remove(req.Id);
        if (t is { PosX: { } x, PosY: { } y }) r.Focuses.RemoveAll(f => Near(f.PosX, f.PosY, x, y, FocusEpsilon));
    }

    // ---- summaries -----------------------------------------------------------

    void Rebuild()
    {
        var now = DateTime.UtcNow;
        // Islands without a ready time sort as DateTime.MaxValue, so they come last; ties sort by
        // display name, case-insensitively.
        _islands = _records.Values.Select(r => Summarize(r, now))
            .OrderBy(s => s.NextReadyUtc ?? DateTime.MaxValue).ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static IslandSummary Summarize(IslandRecord r, DateTime now)
    {
        var (biome, guild) = r.ClusterType is { } ct ? ParseClusterType(ct) : (null, false);
        // Crop and pasture rows count whenever they have a ready time; laborer rows count only
        // while on an active job.
        var times = r.Plots.Values
            .Where(t => t.ReadyAtUtc is not null && (t.Kind is IslandTimerKind.Crop or IslandTimerKind.Pasture || (t.Kind == IslandTimerKind.Laborer && t.HasActiveJob)))
            .Select(t => t.ReadyAtUtc!.Value).OrderBy(t => t).ToList();
        // Ready times within half a minute of a group's first time belong to that group.
        var groups = new List<DateTime>();
        // For 10:00:00, 10:00:20 and 10:00:50 the groups start at 10:00:00 and 10:00:50, since
        // each gap is measured from the group's first time: next ready 10:00:00, then 10:00:50,
        // with one later group.
        foreach (var t in times)
            if (groups.Count == 0 || t - groups[^1] > TimeSpan.FromSeconds(30)) groups.Add(t);
        // Plots are counted by distinct PlotKey, so rows without a key all share 0 and count as
        // one.
        var plots = r.Plots.Values.Where(t => t.Kind is IslandTimerKind.Crop or IslandTimerKind.Pasture).Select(t => t.PlotKey).Distinct().Count();
        var owner = string.IsNullOrEmpty(r.OwnerOverride) ? r.Owner : r.OwnerOverride;
        var guid = r.InstanceGuid;
        // Ready and growing counts compare each time with now; the last argument counts the groups
        // after the first.
        return new IslandSummary(guid, r.Name ?? r.AutoName ?? $"Island {guid[..Math.Min(8, guid.Length)]}", owner ?? "", biome ?? "", guild,
            r.Tracked, r.LastVisitedUtc, groups.Count > 0 ? groups[0] : null, times.Count(t => t <= now), times.Count(t => t > now), plots,
            groups.Count > 1 ? groups[1] : null, Math.Max(0, groups.Count - 1));
    }

    // ---- static helpers --------------------------------------------------------

    public static string DotState(DateTime? readyAtUtc, DateTime nowUtc) =>
        readyAtUtc is not { } r ? "home" : r > nowUtc ? "on_job" : "loot_ready";

    /// <summary>ISLAND-{PLAYER|GUILD}-{BIOME}-{id} to (Biome, IsGuild); anything else to (null, false).</summary>
    public static (string? Biome, bool IsGuild) ParseClusterType(string clusterType)
    {
        // "ISLAND-PLAYER-SWAMP-0002f" gives ("Swamp", false); a second part other than PLAYER or
        // GUILD gives (null, false).
        var parts = clusterType.Split('-');
        if (parts.Length < 3 || !parts[0].Equals("ISLAND", StringComparison.OrdinalIgnoreCase)) return (null, false);
        bool guild = parts[1].Equals("GUILD", StringComparison.OrdinalIgnoreCase);
        if (!guild && !parts[1].Equals("PLAYER", StringComparison.OrdinalIgnoreCase)) return (null, false);
        return (Title(parts[2]), guild);
    }

    /// <summary>Drops the restored crop, pasture and building rows (re-sent under new ids on entry); keeps laborers and journals.</summary>
    public static int PruneRestoredPlotsOnEntry(IslandRecord record)
    {
        // Laborer rows stay because they are merged by name in OnLaborer rather than re-created
        // under new ids.
        var gone = record.Plots.Where(kv => kv.Value.Kind is IslandTimerKind.Crop or IslandTimerKind.Pasture or IslandTimerKind.FarmBuilding or IslandTimerKind.Building)
            .Select(kv => kv.Key).ToList();
        foreach (var k in gone) record.Plots.Remove(k);
        return gone.Count;
    }

    /// <summary>
    /// ("T4_CARROT@1", 3) reads "3 carrots": the tier prefix and @ suffix are stripped, underscores
    /// become spaces, and "s" is added above one. Any item ending in _SEED reads "seed back".
    /// </summary>
    public static string FormatHarvestSummary(IEnumerable<(string Item, int Count)> yield) =>
        "last harvest: " + string.Join(", ", yield.Select(y => y.Item.EndsWith("_SEED", StringComparison.OrdinalIgnoreCase) ? "seed back"
            : $"{y.Count} {Regex.Replace(y.Item, @"^T\d+_|@\d+$", "").Replace('_', ' ').ToLowerInvariant()}{(y.Count > 1 ? "s" : "")}"));

    public static void AddFocusMark(IslandRecord record, float x, float y, string crop, DateTime markedAtUtc)
    {
        // Any mark within 0.5 units is replaced, so each spot holds at most one mark.
        record.Focuses.RemoveAll(f => Near(f.PosX, f.PosY, x, y, FocusEpsilon));
        record.Focuses.Add(new FocusMark(x, y, crop, markedAtUtc));
    }

    /// <summary>True when a live mark of the same crop sits at this spot; an expired or other-crop mark there is dropped.</summary>
    public static bool ReapplyFocus(IslandRecord record, float x, float y, string crop, DateTime nowUtc)
    {
        // A same-crop mark 20 hours old under the 22-hour default is live; at 23 hours it is
        // removed and false is returned.
        var mark = record.Focuses.FirstOrDefault(f => Near(f.PosX, f.PosY, x, y, FocusEpsilon));
        if (mark is null) return false;
        if (mark.Crop == crop && nowUtc - mark.MarkedAtUtc <= CycleFor(crop)) return true;
        record.Focuses.Remove(mark);
        return false;
    }

    static TimeSpan CycleFor(string? unique) => unique is not null && Cycles.TryGetValue(unique, out var c) ? c : CropCycle;

    /// <summary>
    /// A missing coordinate on the first position never counts as near.
    /// </summary>
    static bool Near(float? ax, float? ay, float bx, float by, float r = SameSpot) =>
        ax is { } x && ay is { } y && Math.Abs(x - bx) <= r && Math.Abs(y - by) <= r;

    /// <summary>Ticks to a UTC time; zero, negative (long.MinValue = absent) and out-of-range values give null.</summary>
    static DateTime? At(object? v) =>
        v.ObjectToLong() is { } t && t > 0 && t <= DateTime.MaxValue.Ticks ? new DateTime(t, DateTimeKind.Utc) : null;

    /// <summary>Durations arrive in 1/10,000 s.</summary>
    static TimeSpan? Duration(object? v) => v.ObjectToLong() is long d && d >= 0 ? TimeSpan.FromSeconds(d / 10_000.0) : null;

    /// <summary>
    /// The last element of an array, or null for a non-array or an empty one.
    /// </summary>
    static object? Last(object? v) => v is Array { Length: > 0 } a ? a.GetValue(a.Length - 1) : null;

    /// <summary>
    /// Positions need an array of at least two elements; anything else gives (null, null).
    /// </summary>
    static (float? X, float? Y) Pos(object? v) =>
        v is Array { Length: >= 2 } a ? (ToFloat(a.GetValue(0)), ToFloat(a.GetValue(1))) : (null, null);

    /// <summary>
    /// Floats and doubles convert directly; any other value goes through ObjectToLong.
    /// </summary>
    static float? ToFloat(object? v) => v switch { float f => f, double d => (float)d, _ => v.ObjectToLong() };

    /// <summary>
    /// "HIGH_LAND" becomes "High Land"; empty parts are dropped, so each word has a first
    /// character.
    /// </summary>
    static string Title(string s) => string.Join(" ", s.Split('_', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

    /// <summary>
    /// Without a SeedRx match the unique name is returned unchanged, while TierOf gives "".
    /// </summary>
    static string CropName(string unique) => SeedRx().Match(unique) is { Success: true } m ? Title(m.Groups[2].Value) : unique;
    static string TierOf(string unique) => SeedRx().Match(unique) is { Success: true } m ? $"T{m.Groups[1].Value}" : "";

    /// <summary>
    /// Group 1 is the tier number and group 2 the name between FARM_ and the final _SEED or
    /// _ANIMAL.
    /// </summary>
    [GeneratedRegex(@"^T(\d+)_FARM_(.+)_(SEED|ANIMAL)$")] private static partial Regex SeedRx();
    [GeneratedRegex(@"^T(\d+)_LABOURER_(.+)$")] private static partial Regex LaborerRx();
}
