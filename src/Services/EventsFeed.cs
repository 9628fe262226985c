using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>One distinct event seen on the wire; seen again, LastSeenUtc and Count move on.</summary>
public sealed record EventDetection(string Id, string Label, string State, DateTime FirstSeenUtc, DateTime LastSeenUtc, long Count);

/// <summary>
/// Local-only detector for world-event and season signals: any packet whose name carries
/// "WorldEvent" or "Season" is a candidate; key 0 (when numeric, else the code) is its id and a
/// string at key 1 its state.
/// </summary>
public sealed class EventsFeed
{
    private static readonly string[] Markers = ["WorldEvent", "Season"];
    private readonly Dictionary<string, (short Code, long Hits, DateTime? Last)> _hits = new();
    private readonly Dictionary<string, EventDetection> _detections = new();

    public bool Enabled { get; set; } = true;
    public event Action? Changed;

    public IReadOnlyList<IslandCandidateStatus> CandidateStatuses =>
        _hits.Select(h => new IslandCandidateStatus(h.Key, h.Value.Code, h.Value.Hits, h.Value.Last)).ToList();

    public IReadOnlyList<EventDetection> Detections => _detections.Values.ToList();

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        if (!Enabled) return;
        var changed = false;
        foreach (var p in batch)
        {
            if (!Markers.Any(m => p.Name.Contains(m, StringComparison.Ordinal))) continue;
            var h = _hits.GetValueOrDefault(p.Name);
            _hits[p.Name] = (p.Code, h.Hits + 1, p.Utc);
            var id = p.Parameters.GetValueOrDefault(0).ObjectToLong()?.ToString() ?? p.Code.ToString();
            var state = p.Parameters.GetValueOrDefault(1) as string ?? "";
            var key = p.Name + "#" + id;
            _detections[key] = _detections.TryGetValue(key, out var d)
                ? d with { State = state.Length > 0 ? state : d.State, LastSeenUtc = p.Utc, Count = d.Count + 1 }
                : new EventDetection(id, p.Name, state, p.Utc, p.Utc, 1);
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }
}
