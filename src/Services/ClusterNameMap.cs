/*
 * Reads a tab-separated table embedded in the assembly into a case-insensitive dictionary, once,
 * through the static Shared instance. Lookups are answered from that dictionary, and
 * DestinyIndexMap reuses the same reader.
 */
using System.Reflection;

namespace VeldeRo.App.Services;

/// <summary>Location/cluster id → display name, read once from the embedded cluster-names table.</summary>
public sealed class ClusterNameMap
{
    public static ClusterNameMap Shared { get; } = new(EmbeddedTable.Read("cluster-names.txt"));

    private readonly Dictionary<string, string> _names;

    private ClusterNameMap(Dictionary<string, string> names) => _names = names;

    public int Count => _names.Count;

    public bool TryResolve(string id, out string name)
    {
        // Only the incoming id is trimmed, because keys were trimmed on load and compare ignoring
        // case. On a miss the name is empty and the result is false.
        if (_names.TryGetValue(id.Trim(), out var n)) { name = n; return true; }
        name = "";
        return false;
    }
}

/// <summary>Reads an embedded "key&lt;TAB&gt;value" table; '#' starts a comment line.</summary>
internal static class EmbeddedTable
{
    public static Dictionary<string, string> Read(string fileName)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var asm = Assembly.GetExecutingAssembly();
        // Manifest resource names carry a namespace prefix, so the file is found by its suffix and
        // the first match wins. A missing resource gives an empty map.
        var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        using var s = res is null ? null : asm.GetManifestResourceStream(res);
        if (s is null) return map;
        using var r = new StreamReader(s);
        while (r.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var tab = line.IndexOf('\t');
            // A line with no tab, or a tab at index 0, is skipped. A repeated key keeps its last
            // value.
            if (tab > 0) map[line[..tab].Trim()] = line[(tab + 1)..].Trim();
        }
        return map;
    }
}
