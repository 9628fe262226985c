using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>One stay in a cluster. A class on purpose: the setters change the listed instance in place.</summary>
public sealed class MapVisit
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ClusterId { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime EnteredUtc { get; set; }
    public DateTime? LeftUtc { get; set; }
    public bool Pinned { get; set; }
    public bool Favorite { get; set; }
    public int? PortalMinutes { get; set; }
}

/// <summary>
/// Travel log of the clusters entered, newest first, kept in maps-history.json. Fed from the
/// capture side and read from the UI, so every access takes the lock.
/// </summary>
public sealed class MapsHistory
{
    public const int Cap = 500;
    private readonly object _gate = new();
    private readonly List<MapVisit> _visits = new();   // newest first
    private bool _dirty;

    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    public event Action? Changed;

    public MapsHistory(bool enrichOnStartup = true)
    {
        if (!enrichOnStartup) return;
        try
        {
            if (File.Exists(AppPaths.MapsHistory)) LoadFrom(File.ReadAllText(AppPaths.MapsHistory));
        }
        catch (Exception ex) { Log.Error("maps history: " + ex.Message); }
        // Older entries may carry the raw area id as their name; resolve those now.
        lock (_gate)
            foreach (var v in _visits)
                if (v.Name == v.ClusterId && ClusterNameMap.Shared.TryResolve(v.ClusterId, out var n) && n.Length > 0)
                    v.Name = n;
    }

    public IReadOnlyList<MapVisit> Visits { get { lock (_gate) return _visits.ToArray(); } }

    public void Observe(string clusterId, string name)
    {
        lock (_gate)
        {
            var now = Now();
            if (_visits.Count > 0 && _visits[0] is { LeftUtc: null } cur && cur.ClusterId == clusterId)
            {
                if (name.Length > 0) cur.Name = name;
            }
            else
            {
                if (_visits.Count > 0 && _visits[0].LeftUtc is null) _visits[0].LeftUtc = now;
                _visits.Insert(0, new MapVisit { ClusterId = clusterId, Name = name.Length > 0 ? name : clusterId, EnteredUtc = now });
                // Over the cap the oldest unpinned entries go first; the newest is always kept.
                for (var i = _visits.Count - 1; _visits.Count > Cap && i > 0; i--)
                    if (!_visits[i].Pinned) _visits.RemoveAt(i);
            }
            _dirty = true;
        }
        Changed?.Invoke();
    }

    public TimeSpan DurationOf(MapVisit v) => (v.LeftUtc ?? Now()) - v.EnteredUtc;

    public static string BuildPath(IEnumerable<MapVisit> sel, bool includePortalMinutes) =>
        string.Join(" -> ", sel.OrderBy(v => v.EnteredUtc).Select(v =>
            includePortalMinutes && v.PortalMinutes is { } m ? $"{v.Name} ({m}m)" : v.Name));

    /// <summary>From the earliest entry to the latest end; an open entry ends now.</summary>
    public TimeSpan TravelTime(IEnumerable<MapVisit> sel)
    {
        var list = sel.ToList();
        if (list.Count == 0) return TimeSpan.Zero;
        var now = Now();
        return list.Max(v => v.LeftUtc ?? now) - list.Min(v => v.EnteredUtc);
    }

    public MapVisit? Find(string id) { lock (_gate) return _visits.FirstOrDefault(v => v.Id == id); }

    public void SetPinned(string id, bool pinned) => Mutate(id, v => v.Pinned = pinned);
    public void SetFavorite(string id, bool favorite) => Mutate(id, v => v.Favorite = favorite);
    public void SetPortalMinutes(string id, int? minutes) => Mutate(id, v => v.PortalMinutes = minutes);

    public void Remove(string id)
    {
        lock (_gate)
        {
            if (_visits.RemoveAll(v => v.Id == id) == 0) return;
            _dirty = true;
        }
        Changed?.Invoke();
    }

    /// <summary>Drops everything but the pinned entries (favourites and the open entry included).</summary>
    public void ClearHistory()
    {
        lock (_gate) { _visits.RemoveAll(v => !v.Pinned); _dirty = true; }
        Changed?.Invoke();
    }

    private void Mutate(string id, Action<MapVisit> change)
    {
        lock (_gate)
        {
            if (_visits.FirstOrDefault(v => v.Id == id) is not { } v) return;
            change(v);
            _dirty = true;
        }
        Changed?.Invoke();
    }

    public string Serialize() { lock (_gate) return JsonSerializer.Serialize(_visits); }

    public void LoadFrom(string json)
    {
        var list = JsonSerializer.Deserialize<List<MapVisit>>(json) ?? [];
        lock (_gate)
        {
            _visits.Clear();
            _visits.AddRange(list.Where(v => v is not null).OrderByDescending(v => v.EnteredUtc));
        }
        Changed?.Invoke();
    }

    public void SaveIfDirty()
    {
        string json;
        lock (_gate)
        {
            if (!_dirty) return;
            _dirty = false;
            json = JsonSerializer.Serialize(_visits);
        }
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(AppPaths.MapsHistory, json);
        }
        catch (Exception ex) { Log.Error("maps history save: " + ex.Message); }
    }
}
