/*
 * Turns the shared embedded table into an integer skill index to node id map, dropping keys that
 * do not parse as integers and empty values, and exposes one lookup through the static Shared
 * instance.
 */
namespace VeldeRo.App.Services;

/// <summary>Destiny-board skill index → node id, from the embedded destiny-index table.</summary>
public sealed class DestinyIndexMap
{
    public static DestinyIndexMap Shared { get; } = new(EmbeddedTable.Read("destiny-index.txt"));

    private readonly Dictionary<int, string> _ids = new();

    private DestinyIndexMap(Dictionary<string, string> table)
    {
        foreach (var (k, v) in table)
            if (int.TryParse(k, out var i) && v.Length > 0) _ids[i] = v;
    }

    public int Count => _ids.Count;

    public bool TryResolve(int index, out string? id) => _ids.TryGetValue(index, out id);
}
