using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Object id → character name / GUID / guild, from <c>NewCharacter</c> events. Fed by the capture
/// thread and read from the UI and overlay threads, so every access takes the lock.
/// </summary>
public sealed class EntityRegistry
{
    public sealed record CharacterSighting(long Id, string Name, string? Guild, DateTime Utc);

    private readonly object _gate = new();
    private readonly Dictionary<long, string> _names = [];
    private readonly Dictionary<long, Guid> _guids = [];

    /// <summary>Raised on every NewCharacter, not only the first time an id is seen.</summary>
    public event Action<CharacterSighting>? Seen;

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        foreach (var e in batch)
        {
            if (e.Kind != "EVENT" || e.Name != "NewCharacter") continue;
            var p = e.Parameters;
            if (p.GetValueOrDefault(0).ObjectToLong() is not { } id) continue;
            var name = p.GetValueOrDefault(1) as string;
            if (string.IsNullOrEmpty(name)) continue;
            var guild = p.GetValueOrDefault(8) as string;
            lock (_gate)
            {
                _names[id] = name;
                if (p.GetValueOrDefault(7).ObjectToGuid() is { } g) _guids[id] = g;
            }
            Seen?.Invoke(new CharacterSighting(id, name, string.IsNullOrEmpty(guild) ? null : guild, e.Utc));
        }
    }

    public bool TryGetName(long id, out string name)
    {
        lock (_gate)
        {
            if (_names.TryGetValue(id, out var n)) { name = n; return true; }
        }
        name = "";
        return false;
    }

    public bool TryGetGuid(long objectId, out Guid guid)
    {
        lock (_gate) return _guids.TryGetValue(objectId, out guid);
    }
}
