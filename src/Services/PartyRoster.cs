using System.Collections;
using VeldeRo.PhotonWire;
using static VeldeRo.PhotonWire.ObjectExtensions;

namespace VeldeRo.App.Services;

/// <summary>
/// Tracks current party membership (GUIDs) from <c>PartyPlayerJoined</c> / <c>PartyPlayerLeft</c> /
/// <c>PartyJoined</c> / <c>PartyDisbanded</c> events, resolving Object Ids to GUIDs via
/// <see cref="EntityRegistry"/>.
/// </summary>
public sealed class PartyRoster
{
    private readonly EntityRegistry _entities;
    private readonly Action<string>? _log;
    private readonly HashSet<Guid> _members = [];

    public PartyRoster(EntityRegistry entities, Action<string>? log = null)
    {
        _entities = entities;
        _log = log;
    }

    public int Count => _members.Count;

    /// <summary>
    /// Which layout the last <c>PartyJoined</c> packet matched (<c>"5/6"</c> or <c>"4/5"</c>),
    /// or null if nothing has arrived yet.
    /// </summary>
    internal string? LastPartyJoinedLayout { get; private set; }

    public bool IsInParty(long objectId) =>
        _entities.TryGetGuid(objectId, out var guid) && _members.Contains(guid);

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        foreach (var e in batch)
        {
            // Events are applied in batch order, so a join that follows a disband in the same
            // batch survives.
            if (e.Kind != "EVENT") continue;
            switch (e.Name)
            {
                case "PartyPlayerJoined":
                    // Set semantics make a repeated join, or a leave for an absent GUID, a no-op.
                    // A parameter that does not convert to a GUID is ignored.
                    if (e.Parameters.GetValueOrDefault(1).ObjectToGuid() is { } joined) _members.Add(joined);
                    break;
                case "PartyPlayerLeft":
                    if (e.Parameters.GetValueOrDefault(1).ObjectToGuid() is { } left) _members.Remove(left);
                    break;
                case "PartyDisbanded":
                    _members.Clear();
                    break;
                case "PartyJoined":
                    ResyncRoster(e.Parameters);
                    break;
            }
        }
    }

    /// <summary>
    /// Seed/resync the roster from a <c>PartyJoined</c> event: the GUID array at parameter 5,
    /// falling back to parameter 4 when that yields nothing. The roster is replaced, not augmented.
    /// </summary>
    private void ResyncRoster(Dictionary<byte, object> p)
    {
        var members = ParseGuidArray(p.GetValueOrDefault(5));
        var layout = "5/6";
        // If both parameters yield nothing, the roster is cleared and the layout is still recorded
        // as "4/5".
        if (members.Count == 0)
        {
            members = ParseGuidArray(p.GetValueOrDefault(4));
            layout = "4/5";
        }
        // Replaced, not merged, so members left from before the join are dropped.
        _members.Clear();
        foreach (var m in members) _members.Add(m);
        LastPartyJoinedLayout = layout;
        _log?.Invoke($"party roster resync: {members.Count} member(s) via [{layout}] layout (wire unvalidated)");
    }

    /// <summary>
    /// GUID arrays may arrive as a raw byte blob (16 bytes per element) or as an enumerable of
    /// GUID-convertible items. Handle both; anything else yields an empty list.
    /// </summary>
    private static List<Guid> ParseGuidArray(object? v)
    {
        var list = new List<Guid>();
        switch (v)
        {
            // Only a non-empty multiple of 16 bytes is read. For example, 48 bytes gives three
            // GUIDs from offsets 0, 16 and 32. Other lengths give an empty list.
            case byte[] blob when blob.Length >= 16 && blob.Length % 16 == 0:
                for (var i = 0; i + 16 <= blob.Length; i += 16)
                {
                    var g = new byte[16];
                    Array.Copy(blob, i, g, 0, 16);
                    list.Add(new Guid(g));
                }
                break;
            // Strings are excluded even though they are enumerable. Items that do not convert are
            // skipped.
            case IEnumerable arr when arr is not string:
                foreach (var item in arr)
                    if (item.ObjectToGuid() is { } g) list.Add(g);
                break;
        }
        return list;
    }
}
