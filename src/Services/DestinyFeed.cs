using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Destiny-board levels of the local character. A <c>DestinyBoardInfo</c> packet carries the
/// skill indexes at key 1 and their levels at key 2 (parallel arrays); the <c>Join</c> response
/// names the character (key 1 GUID, key 2 name).
/// </summary>
public sealed class DestinyFeed
{
    private static readonly string[] Names = ["DestinyBoardInfo"];
    private readonly Dictionary<int, int> _levels = new();
    private readonly Dictionary<string, (short Code, long Hits, DateTime? Last)> _hits = new();

    public bool Enabled { get; set; } = true;
    public string CharacterId { get; set; } = "";
    public DateTime? CapturedAtUtc { get; private set; }
    public event Action? Changed;

    /// <summary>Raw skill index → level.</summary>
    public IReadOnlyDictionary<int, int> Levels => new Dictionary<int, int>(_levels);

    public IReadOnlyList<IslandCandidateStatus> CandidateStatuses => Names
        .Select(n => _hits.TryGetValue(n, out var h) ? new IslandCandidateStatus(n, h.Code, h.Hits, h.Last) : new IslandCandidateStatus(n, 0, 0, null))
        .ToList();

    public bool TryResolve(int skillId, out string nodeId)
    {
        var ok = DestinyIndexMap.Shared.TryResolve(skillId, out var id) && id is not null;
        nodeId = ok ? id! : "";
        return ok;
    }

    /// <summary>Levels keyed by resolved node id (unresolved indexes left out), as the sync sends them.</summary>
    public IReadOnlyDictionary<string, int> MappedLevels()
    {
        var m = new Dictionary<string, int>();
        foreach (var (k, v) in _levels) if (TryResolve(k, out var id)) m[id] = v;
        return m;
    }

    private string _pushed = "";
    private string Signature() => CharacterId + ";" + string.Join(",", MappedLevels().OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value));

    /// <summary>True when the character is known, some level maps to a node, and that state was not pushed yet.</summary>
    public bool HasUnpushed => CharacterId.Length > 0 && MappedLevels().Count > 0 && Signature() != _pushed;

    /// <summary>One push to /destiny/sync of the mapped levels; the dashboard tile shows the result.</summary>
    public async Task<bool> PushAsync(ApiClient api, VeldeRo.App.ViewModels.DashboardViewModel? dash)
    {
        if (!HasUnpushed) return true;
        var sig = Signature();
        var levels = MappedLevels();
        var r = await api.SyncDestinyAsync(new DestinySyncPayload(CharacterId, levels,
            new DateTimeOffset(CapturedAtUtc ?? DateTime.UtcNow, TimeSpan.Zero)));
        if (!r.Ok) return false;
        _pushed = sig;
        dash?.SetDestinyPush(levels.Count, DateTime.Now);
        return true;
    }

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        if (!Enabled) return;
        var changed = false;
        foreach (var p in batch)
        {
            if (p.Name == "Join")
            {
                var who = p.Parameters.GetValueOrDefault(1) is byte[] { Length: 16 } g ? new Guid(g).ToString()
                    : p.Parameters.GetValueOrDefault(2) as string ?? "";
                if (who.Length > 0 && who != CharacterId) { CharacterId = who; changed = true; }
                continue;
            }
            if (Array.IndexOf(Names, p.Name) < 0) continue;
            var h = _hits.GetValueOrDefault(p.Name);
            _hits[p.Name] = (p.Code, h.Hits + 1, p.Utc);
            if (p.Parameters.GetValueOrDefault(1) is not Array ids || p.Parameters.GetValueOrDefault(2) is not Array lv) continue;
            var n = Math.Min(ids.Length, lv.Length);
            for (var i = 0; i < n; i++)
                if (ids.GetValue(i).ObjectToLong() is { } id && lv.GetValue(i).ObjectToLong() is { } level)
                    _levels[(int)id] = (int)level;
            CapturedAtUtc = p.Utc;
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }
}
