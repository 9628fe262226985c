/*
 * Builds a damage and heal meter from captured HealthUpdate events, splits it into fights by idle
 * time, and keeps the newest finished fights as well as fights the user saves. Both OnPacketBatch
 * and Snapshot can close an idle fight, so a fight ends only when one of them runs. Finished
 * fights are gathered in a local list and announced once the lock is released. The constructor
 * reads fights.json and combat.json back, and the owner must call SaveIfDirty to write changes.
 */
using System.Text.Json;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Damage / heal meter from HealthUpdate events. A fight starts on the first hit and ends after
/// <see cref="FightTimeoutSec"/> without one; the end is noticed lazily (next hit or Snapshot).
/// OnPacketBatch runs on the capture thread while Snapshot runs on the UI and overlay timers, so
/// all state sits behind one lock and FightFinalized fires outside it, on the caller's thread.
/// </summary>
public sealed class CombatTracker
{
    /// <summary>
    /// A fight closes after 10 s with no damage. The burst figure sums damage from the last 5 s.
    /// </summary>
    private const double FightTimeoutSec = 10, BurstSec = 5;
    private const int MaxRecent = 20;
    private static readonly JsonSerializerOptions JsonOpts = new();

    private sealed class Spell { public double Damage, Heal; public int Ticks; }
    /// <summary>
    /// CombatSec holds time measured from in-combat state updates, and Measured marks that such
    /// time exists, so rates divide by it instead of by the fight's length.
    /// </summary>
    private sealed class Actor
    {
        public double Damage, Heal, Taken, CombatSec;
        public bool Measured;
        public readonly Dictionary<int, Spell> Spells = [];
    }

    private readonly EntityRegistry _entities;
    private readonly PartyRoster _party;
    private readonly object _gate = new();
    private readonly Dictionary<long, Actor> _actors = [];
    /// <summary>
    /// Start time of each id currently flagged in combat. An entry leaves when the flag turns off.
    /// </summary>
    private readonly Dictionary<long, DateTime> _inCombatSince = [];
    /// <summary>
    /// Each damage event with its time and causer. Snapshot prunes it to the last BurstSec, and
    /// ClearFight empties it.
    /// </summary>
    private readonly List<(DateTime At, long Causer, double Damage)> _burst = [];
    private readonly List<RecentFight> _recent = [];
    private readonly List<SavedFight> _saved = [];
    /// <summary>
    /// Names from a fight restored out of combat.json, used when the entity registry does not know
    /// the id.
    /// </summary>
    private readonly Dictionary<long, string> _restoredNames = [];
    /// <summary>
    /// _start is null while no fight exists, and _last is the time of the latest damage.
    /// </summary>
    private DateTime? _start;
    private DateTime _last;
    private bool _fighting, _savedDirty, _lastDirty;
    /// <summary>
    /// _finished counts fights ended by timeout, and _seq numbers recent fights so SaveFight can
    /// find them.
    /// </summary>
    private int _finished;
    private long _seq;

    public CombatTracker(EntityRegistry entities, PartyRoster party, bool load = true)
    {
        _entities = entities;
        _party = party;
        if (!load) return;
        // Load failures are swallowed, so a damaged file leaves empty state instead of stopping
        // construction.
        try { if (File.Exists(AppPaths.Fights)) LoadFrom(File.ReadAllText(AppPaths.Fights)); } catch { }
        try
        {
            if (File.Exists(AppPaths.Combat) && JsonSerializer.Deserialize<SavedFight>(File.ReadAllText(AppPaths.Combat), JsonOpts) is { } last)
                Restore(last);
        }
        catch { }
    }

    /// <summary>
    /// Every time reading goes through this clock, so callers can supply their own.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>The local character's object id; null until the Join response names it.</summary>
    public long? LocalPlayerId { get; set; }

    /// <summary>Raised once per finished fight with its self + party rows (never the whole zone).</summary>
    public event Action<SavedFight>? FightFinalized;

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<SavedFight> SavedFights { get { lock (_gate) return _saved.ToList(); } }

    /// <summary>Newest first, at most 20.</summary>
    public IReadOnlyList<RecentFight> RecentFights { get { lock (_gate) return _recent.ToList(); } }

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        var done = new List<SavedFight>();
        lock (_gate)
        {
            foreach (var e in batch)
            {
                var p = e.Parameters;
                if (e.Kind == "RESPONSE" && e.Name == "Join")
                {
                    // Key 0 of the Join response becomes the local player id, which scopes the
                    // Self and Party rows.
                    if (p.GetValueOrDefault(0).ObjectToLong() is { } me) LocalPlayerId = me;
                    continue;
                }
                if (e.Kind != "EVENT") continue;
                switch (e.Name)
                {
                    case "HealthUpdate":
                        // Key 2 is the signed health change, key 6 the causer and key 7 the
                        // ability index, with -1 when the index is absent.
                        if (p.GetValueOrDefault(0).ObjectToLong() is { } target)
                            Hit(target, Num(p.GetValueOrDefault(2)), p.GetValueOrDefault(6).ObjectToLong(),
                                (int)(p.GetValueOrDefault(7).ObjectToLong() ?? -1), done);
                        break;
                    case "InCombatStateUpdate":
                        if (p.GetValueOrDefault(0).ObjectToLong() is { } id)
                            InCombat(id, p.GetValueOrDefault(1).ObjectToBool() || p.GetValueOrDefault(2).ObjectToBool());
                        break;
                }
            }
        }
        // Handlers run after the lock is released, so they never execute while holding the
        // tracker's lock.
        foreach (var f in done) FightFinalized?.Invoke(f);
    }

    /// <summary>The meter for a scope. Finalizes a fight that has timed out (raising FightFinalized).</summary>
    public CombatSnapshot Snapshot(CombatScope scope)
    {
        var done = new List<SavedFight>();
        CombatSnapshot snap;
        lock (_gate)
        {
            var now = Now();
            // A timed-out fight is closed first, so this snapshot already reports it as ended.
            EndIfIdle(now, done);
            _burst.RemoveAll(b => (now - b.At).TotalSeconds > BurstSec);
            // Rows still come from the ended fight, measured up to its last hit, until the next
            // damage starts a new fight.
            List<MeterRow> rows = _start == null ? [] : BuildRows(scope, now);
            snap = new CombatSnapshot(scope, _start != null, _fighting, Elapsed(now), _burst.Where(b => InScope(b.Causer, scope)).Sum(b => b.Damage),
                _start, rows, rows.Sum(r => r.Damage), rows.Sum(r => r.Heal), rows.Sum(r => r.TakenDamage), _finished, LocalPlayerId != null);
        }
        foreach (var f in done) FightFinalized?.Invoke(f);
        return snap;
    }

    /// <summary>Clears the meter (the current fight is dropped, not finalized).</summary>
    public void Reset()
    {
        lock (_gate) ClearFight();
    }

    /// <summary>Keeps a recent fight as a saved fight under <paramref name="label"/>.</summary>
    public SavedFight? SaveFight(long seq, string label)
    {
        lock (_gate)
        {
            // Only fights still in the recent list, which holds at most 20, can be saved. Any
            // other seq returns null.
            if (_recent.FirstOrDefault(r => r.Seq == seq) is not { } rf) return null;
            var f = rf.Fight;
            var saved = new SavedFight
            {
                Label = string.IsNullOrWhiteSpace(label) ? f.Label : label.Trim(),
                StartedUtc = f.StartedUtc, DurationSec = f.DurationSec, Zone = f.Zone, Entities = f.Entities,
            };
            _saved.Add(saved);
            _savedDirty = true;
            return saved;
        }
    }

    public void RenameSavedFight(string id, string label)
    {
        lock (_gate)
        {
            // An unknown id or an unchanged label leaves the dirty flag alone, so nothing is
            // written.
            if (_saved.FirstOrDefault(f => f.Id == id) is not { } f || f.Label == label) return;
            f.Label = label;
            _savedDirty = true;
        }
    }

    public void RemoveSavedFight(string id)
    {
        lock (_gate)
            if (_saved.RemoveAll(f => f.Id == id) > 0) _savedDirty = true;
    }

    /// <summary>
    /// Compares two fights by actor name; A is the earlier fight. Rows run by the larger damage,
    /// and Total sums both fights (its DPS over the fight's duration).
    /// </summary>
    public static (IReadOnlyList<FightDiffRow> Rows, FightDiffRow Total) Diff(SavedFight x, SavedFight y)
    {
        // Ordering by start time makes every delta read as the later fight minus the earlier one.
        var (a, b) = x.StartedUtc <= y.StartedUtc ? (x, y) : (y, x);
        // Rows are matched by name, and a name present in only one fight gets zeros on the other
        // side.
        var rows = a.Entities.Select(e => e.Name).Union(b.Entities.Select(e => e.Name))
            .Select(n =>
            {
                var ra = a.Entities.FirstOrDefault(e => e.Name == n);
                var rb = b.Entities.FirstOrDefault(e => e.Name == n);
                return Row(n, ra?.Damage ?? 0, ra?.Dps ?? 0, rb?.Damage ?? 0, rb?.Dps ?? 0);
            })
            .OrderByDescending(r => Math.Max(r.DamageA, r.DamageB)).ToList();
        double da = a.Entities.Sum(e => e.Damage), db = b.Entities.Sum(e => e.Damage);
        // Duration is floored at 1 s, so 500 damage over 0.4 s reports a DPS of 500 instead of
        // dividing by a tiny number.
        return (rows, Row("Total", da, da / Math.Max(1, a.DurationSec), db, db / Math.Max(1, b.DurationSec)));

        static FightDiffRow Row(string n, double dA, double pA, double dB, double pB) => new(n, dA, pA, dB, pB, dB - dA, pB - pA);
    }

    /// <summary>Writes fights.json / combat.json when they changed; best-effort.</summary>
    public void SaveIfDirty()
    {
        // The JSON is built under the lock and the files are written outside it. The flags reset
        // before writing, so a failed write is tried again only after the next change.
        string? saved = null, last = null;
        lock (_gate)
        {
            if (_savedDirty) saved = Serialize();
            // combat.json holds only the newest recent fight.
            if (_lastDirty && _recent.Count > 0) last = JsonSerializer.Serialize(_recent[0].Fight, JsonOpts);
            _savedDirty = _lastDirty = false;
        }
        if (saved == null && last == null) return;
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            if (saved != null) File.WriteAllText(AppPaths.Fights, saved);
            if (last != null) File.WriteAllText(AppPaths.Combat, last);
        }
        catch
        {
            // best-effort; the next change tries again
        }
    }

    /// <summary>The saved fights as fights.json holds them.</summary>
    internal string Serialize()
    {
        lock (_gate) return JsonSerializer.Serialize(_saved, JsonOpts);
    }

    internal void LoadFrom(string json)
    {
        // The saved list is replaced, not merged, and JSON null gives an empty list.
        var list = JsonSerializer.Deserialize<List<SavedFight>>(json, JsonOpts) ?? [];
        lock (_gate)
        {
            _saved.Clear();
            _saved.AddRange(list);
        }
    }

    private void Hit(long target, double change, long? causer, int spell, List<SavedFight> done)
    {
        // Zero, NaN and infinite changes are ignored.
        if (change == 0 || !double.IsFinite(change)) return;
        var now = Now();
        EndIfIdle(now, done);
        if (change > 0)
        {
            // Heals count inside a fight but neither start nor extend one (regeneration would).
            if (!_fighting || causer is not { } healer) return;
            var h = Get(healer);
            h.Heal += change;
            var hs = SpellOf(h, spell);
            hs.Heal += change;
            hs.Ticks++;
            return;
        }
        // The first damage after an ended fight clears the previous actors and burst, so the meter
        // starts fresh.
        if (!_fighting)
        {
            ClearFight();
            _start = now;
            _fighting = true;
        }
        _last = now;
        var dmg = -change;
        Get(target).Taken += dmg;
        // Damage with no causer still counts as taken, but it adds no dealer row and no burst
        // entry.
        if (causer is not { } c) return;
        var a = Get(c);
        a.Damage += dmg;
        var s = SpellOf(a, spell);
        s.Damage += dmg;
        s.Ticks++;
        _burst.Add((now, c, dmg));
    }

    private void InCombat(long id, bool on)
    {
        var now = Now();
        // TryAdd keeps the earliest start when the on flag repeats.
        if (on) { _inCombatSince.TryAdd(id, now); return; }
        // An off flag with no matching on, or one arriving outside a fight, is dropped.
        if (!_inCombatSince.Remove(id, out var since) || !_fighting || _start is not { } start) return;
        var a = Get(id);
        // Time counts from the later of the combat start and the fight start. An actor in combat
        // from 3 s before the fight until 12 s into it adds 12 s.
        a.CombatSec += Math.Max(0, (now - (since > start ? since : start)).TotalSeconds);
        a.Measured = true;
    }

    private void EndIfIdle(DateTime now, List<SavedFight> done)
    {
        // The timeout runs from the last damage, because heals never move _last.
        if (!_fighting || (now - _last).TotalSeconds < FightTimeoutSec) return;
        _fighting = false;
        _finished++;
        // _fighting is already false here, so the rows and Elapsed measure time up to the last
        // hit, not to now. Only self and party rows are kept.
        var rows = BuildRows(CombatScope.Party, _last);
        // A fight with no self or party rows still counts as finished, but it is neither recorded
        // nor announced.
        if (rows.Count == 0) return;
        var f = new SavedFight
        {
            Label = "Fight " + _start!.Value.ToLocalTime().ToString("HH:mm"),
            StartedUtc = _start.Value,
            DurationSec = Elapsed(now),
            Entities = rows,
        };
        // rows[0] is the top damage dealer, because BuildRows sorts by damage.
        _recent.Insert(0, new RecentFight(++_seq, f.StartedUtc, f.DurationSec, rows.Sum(r => r.Damage), rows[0].Name, f));
        if (_recent.Count > MaxRecent) _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
        _lastDirty = true;
        done.Add(f);
    }

    private double Elapsed(DateTime now) =>
        _start is not { } s ? 0 : Math.Max(0, ((_fighting ? now : _last) - s).TotalSeconds);

    private List<MeterRow> BuildRows(CombatScope scope, DateTime now)
    {
        var elapsed = Elapsed(now);
        var end = _fighting ? now : _last;
        var sel = _actors.Where(kv => (kv.Value.Damage > 0 || kv.Value.Heal > 0 || kv.Value.Taken > 0) && InScope(kv.Key, scope)).ToList();
        double total = sel.Sum(kv => kv.Value.Damage), taken = sel.Sum(kv => kv.Value.Taken);
        double top = sel.Count > 0 ? sel.Max(kv => kv.Value.Damage) : 0;
        return sel.Select(kv =>
            {
                var (id, a) = (kv.Key, kv.Value);
                // An actor still flagged in combat adds its open interval up to end, again
                // starting no earlier than the fight.
                var live = _fighting && _inCombatSince.TryGetValue(id, out var since) ? Math.Max(0, (end - (since > _start!.Value ? since : _start.Value)).TotalSeconds) : 0;
                var measured = a.Measured || live > 0;
                // Measured actors divide by their combat time and the rest divide by the fight
                // length, both floored at 1 s. For example, 3000 damage over 20 measured seconds
                // gives 150 DPS even when the fight lasted 40 s.
                var secs = measured ? a.CombatSec + live : elapsed;
                var div = Math.Max(1, secs);
                var sum = a.Damage + a.Heal;
                var spells = a.Spells.Select(s => new SpellBreakdownRow(s.Key, s.Value.Damage, s.Value.Heal, s.Value.Ticks, Frac(s.Value.Damage + s.Value.Heal, sum)))
                    .OrderByDescending(s => s.Damage + s.Heal).ToList();
                // The fractions are the share of all damage, the ratio to the top dealer's damage
                // (1 for the top dealer), and the share of damage taken.
                return new MeterRow(id, Name(id), a.Damage, a.Damage / div, a.Heal, a.Heal / div, 0, a.Taken,
                    Frac(a.Damage, total), Frac(a.Damage, top), Frac(a.Taken, taken), secs, measured, spells);
            })
            .OrderByDescending(r => r.Damage).ThenByDescending(r => r.Heal).ToList();
    }

    /// <summary>
    /// Any other scope includes every actor.
    /// </summary>
    private bool InScope(long id, CombatScope scope) => scope switch
    {
        CombatScope.Self => id == LocalPlayerId,
        CombatScope.Party => id == LocalPlayerId || _party.IsInParty(id),
        _ => true,
    };

    /// <summary>
    /// The registry name is tried first, then a name kept from a restored fight, then "#" followed
    /// by the id.
    /// </summary>
    private string Name(long id) =>
        _entities.TryGetName(id, out var n) || _restoredNames.TryGetValue(id, out n) ? n : "#" + id;

    private static double Frac(double x, double of) => of > 0 ? x / of : 0;

    /// <summary>
    /// Health changes can arrive as floating point or as an integer of any width.
    /// </summary>
    private static double Num(object? v) => v switch
    {
        double d => d,
        float f => f,
        _ => v.ObjectToLong() ?? 0,
    };

    private Actor Get(long id)
    {
        if (!_actors.TryGetValue(id, out var a)) _actors[id] = a = new Actor();
        return a;
    }

    private static Spell SpellOf(Actor a, int index)
    {
        if (!a.Spells.TryGetValue(index, out var s)) a.Spells[index] = s = new Spell();
        return s;
    }

    private void ClearFight()
    {
        _actors.Clear();
        _burst.Clear();
        _start = null;
        _fighting = false;
    }

    /// <summary>Puts the fight kept in combat.json back as the meter's ended fight and the newest recent fight.</summary>
    private void Restore(SavedFight f)
    {
        lock (_gate)
        {
            ClearFight();
            // A saved fight with no rows leaves the meter clear.
            if (f.Entities.Count == 0) return;
            _start = f.StartedUtc;
            // The restored fight stays ended, because _fighting is false and _last is its start
            // plus its duration, so Elapsed returns the saved duration.
            _last = f.StartedUtc.AddSeconds(f.DurationSec);
            foreach (var r in f.Entities)
            {
                var a = Get(r.Id);
                _restoredNames[r.Id] = r.Name;
                (a.Damage, a.Heal, a.Taken) = (r.Damage, r.Heal, r.TakenDamage);
                // Combat time is not restored, so rows rebuilt from this state divide by the fight
                // length.
                foreach (var s in r.Spells) a.Spells[s.Index] = new Spell { Damage = s.Damage, Heal = s.Heal, Ticks = s.Ticks };
            }
            // Entities[0] was the top dealer when the fight was saved.
            _recent.Insert(0, new RecentFight(++_seq, f.StartedUtc, f.DurationSec, f.Entities.Sum(r => r.Damage), f.Entities[0].Name, f));
        }
    }
}
