/*
 * Keeps one record per player name for characters seen nearby, updating it in place on each repeat
 * sighting and evicting the least recently seen record when over the cap. A list keeps first-seen
 * order for display and serialisation, and a dictionary gives lookup by name; both are changed
 * together under one lock. The Changed event fires outside the lock after a mutation. SaveIfDirty
 * writes the list to disk only when the log is enabled and something changed since the last save.
 * Static helpers filter, format and copy rows for the UI.
 */
using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>
/// Players seen nearby (NewCharacter sightings), one row per name, kept in players.json. Fed from
/// the capture thread and read from the UI, so every access takes the lock.
/// </summary>
public sealed class PlayerLog
{
    public const int Cap = 2000;
    private readonly object _gate = new();
    private readonly List<PlayerSighting> _rows = new();   // first seen first
    /// <summary>
    /// Holds the same objects as _rows, keyed by exact, case-sensitive name, so a lookup returns
    /// the instance in the list and updating one updates both.
    /// </summary>
    private readonly Dictionary<string, PlayerSighting> _byName = new();
    private bool _enabled;
    /// <summary>
    /// Set by each mutation under the lock and cleared by SaveIfDirty before it writes.
    /// </summary>
    private bool _dirty;

    public PlayerLog(bool enrichOnStartup = true)
    {
        // With enrichOnStartup false the log starts empty and reads no file.
        if (!enrichOnStartup) return;
        try
        {
            if (File.Exists(AppPaths.Players)) LoadFrom(File.ReadAllText(AppPaths.Players));
        }
        catch (Exception ex) { Log.Error("player log: " + ex.Message); }
    }

    /// <summary>Settings' player-log switch; off means nothing is logged or saved.</summary>
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Changed?.Invoke(); }
    }
    public string CurrentZone { get; set; } = "";
    public bool IgnoreOwn { get; set; } = true;
    public Func<long?>? LocalPlayerId { get; set; }
    public event Action? Changed;

    public int Count { get { lock (_gate) return _rows.Count; } }
    public IReadOnlyList<PlayerSighting> Players { get { lock (_gate) return _rows.ToArray(); } }

    public void Observe(EntityRegistry.CharacterSighting s)
    {
        // Sightings are dropped while the log is disabled, and also when IgnoreOwn is set and the
        // id equals the local player id.
        if (!Enabled || (IgnoreOwn && LocalPlayerId?.Invoke() == s.Id)) return;
        lock (_gate)
        {
            // A repeat sighting bumps the count and the last seen time and zone; the guild is
            // replaced only when the new sighting carries one, so a guildless sighting keeps the
            // known guild.
            if (_byName.TryGetValue(s.Name, out var p))
            {
                p.TimesSeen++;
                p.LastSeenUtc = s.Utc;
                p.LastZone = CurrentZone ?? "";
                if (s.Guild is not null) p.Guild = s.Guild;
            }
            else
            {
                p = new PlayerSighting { Name = s.Name, Guild = s.Guild, LastZone = CurrentZone ?? "", TimesSeen = 1, FirstSeenUtc = s.Utc, LastSeenUtc = s.Utc };
                _rows.Add(p);
                _byName[p.Name] = p;
                // Over the cap the row seen longest ago goes.
                while (_rows.Count > Cap)
                {
                    // MinBy scans every row, so each eviction is linear in the row count; the
                    // just-added row is evicted only if its time is the earliest.
                    var old = _rows.MinBy(r => r.LastSeenUtc)!;
                    _rows.Remove(old);
                    _byName.Remove(old.Name);
                }
            }
            _dirty = true;
        }
        // Raised after the lock is released, so handlers run without it held.
        Changed?.Invoke();
    }

    public PlayerSighting? Find(string name) { lock (_gate) return _byName.GetValueOrDefault(name); }

    public void Remove(string name)
    {
        lock (_gate)
        {
            if (!_byName.Remove(name, out var p)) return;
            _rows.Remove(p);
            _dirty = true;
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate) { _rows.Clear(); _byName.Clear(); _dirty = true; }
        Changed?.Invoke();
    }

    /// <summary>"[]" while the log is off, so a disabled log persists nothing.</summary>
    public string Serialize()
    {
        if (!Enabled) return "[]";
        lock (_gate) return JsonSerializer.Serialize(_rows);
    }

    public void LoadFrom(string json)
    {
        // Deserialising happens before the lock, so malformed JSON throws here and leaves the
        // current rows untouched; a JSON null gives an empty list.
        var list = JsonSerializer.Deserialize<List<PlayerSighting>>(json) ?? [];
        lock (_gate)
        {
            _rows.Clear();
            _byName.Clear();
            // Rows with a null or empty name are skipped, and for duplicate names the first one
            // wins, which keeps the list and the dictionary one-to-one.
            foreach (var p in list)
                if (p is { Name.Length: > 0 } && _byName.TryAdd(p.Name, p)) _rows.Add(p);
        }
        Changed?.Invoke();
    }

    /// <summary>Writes players.json when something changed while the log is on.</summary>
    public void SaveIfDirty()
    {
        if (!_dirty || !Enabled) return;
        // The flag is cleared before writing, so a failed write is not retried until another
        // change sets it again.
        _dirty = false;
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.Players, Serialize());
        }
        catch (Exception ex) { Log.Error("player log save: " + ex.Message); }
    }

    public static bool Matches(PlayerSighting p, string q) =>
        string.IsNullOrWhiteSpace(q)
        || p.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)
        || (p.Guild?.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Compares local calendar days, so a row last seen at 23:50 local time stops counting as today
    /// once local midnight passes.
    /// </summary>
    public static bool SeenToday(PlayerSighting p, DateTime now) => p.LastSeenUtc.ToLocalTime().Date == now.ToLocalTime().Date;

    public static bool HasGuild(PlayerSighting p) => !string.IsNullOrEmpty(p.Guild);

    /// <summary>
    /// Newest first, one tab-separated line per row: name, guild or "-", count with an x, local
    /// month-day and time, zone.
    /// </summary>
    public static string BuildCopyText(IEnumerable<PlayerSighting> rows) =>
        string.Join("\n", rows.OrderByDescending(p => p.LastSeenUtc).Select(p =>
            $"{p.Name}\t{p.Guild ?? "-"}\t{p.TimesSeen}x\t{p.LastSeenUtc.ToLocalTime():MM-dd HH:mm}\t{p.LastZone}"));

    /// <summary>
    /// Truncates to whole units: 59 seconds is "just now", 90 minutes is "1h" and 47 hours is "1d".
    /// </summary>
    public static string Relative(TimeSpan ago) =>
        ago.TotalMinutes < 1 ? "just now"
        : ago.TotalHours < 1 ? $"{(int)ago.TotalMinutes}m"
        : ago.TotalDays < 1 ? $"{(int)ago.TotalHours}h"
        : $"{(int)ago.TotalDays}d";
}
