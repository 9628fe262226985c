using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Follows the zone the player stands in from <c>Join</c> (key 8, the location id) and
/// <c>ChangeCluster</c> (key 0, "instanceGuid@locationId") responses.
/// </summary>
public sealed class ClusterTracker
{
    public string CurrentLocationId { get; private set; } = "";
    /// <summary>The part before '@' of an instanced cluster id; "" for an open-world zone.</summary>
    public string CurrentInstanceGuid { get; private set; } = "";
    /// <summary>Display name from <see cref="ClusterNameMap"/>, or the id itself.</summary>
    public string CurrentClusterName =>
        ClusterNameMap.Shared.TryResolve(CurrentLocationId, out var n) ? n : CurrentLocationId;

    /// <summary>Raised after the location or instance changed, on the thread that fed the batch.</summary>
    public event Action? Changed;

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        foreach (var p in batch)
        {
            switch (p.Name)
            {
                case "Join":
                    if (LocationOf(p.Parameters.GetValueOrDefault(8)) is { Length: > 0 } loc) Set(loc, "");
                    break;
                case "ChangeCluster":
                    if (p.Parameters.GetValueOrDefault(0) is string { Length: > 0 } id)
                    {
                        var at = id.LastIndexOf('@');
                        if (at < 0) Set(id, "");
                        else if (at < id.Length - 1) Set(id[(at + 1)..], id[..at]);
                    }
                    break;
            }
        }
    }

    // The map index arrives boxed as whatever width the encoder chose, or as text.
    private static string? LocationOf(object? v) => v switch
    {
        string s => s.Trim(),
        _ => v.ObjectToLong()?.ToString(),
    };

    private void Set(string loc, string guid)
    {
        if (loc == CurrentLocationId && guid == CurrentInstanceGuid) return;
        CurrentLocationId = loc;
        CurrentInstanceGuid = guid;
        Changed?.Invoke();
    }
}
