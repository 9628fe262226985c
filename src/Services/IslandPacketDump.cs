using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace VeldeRo.App.Services;

// Diagnostic: captures the raw parameters of the packets that
// ChangeCluster/Join trigger (the island birth bursts) into
// islands-dump.jsonl, so the farmable/building id-field mapping can be
// verified by DIFF instead of guessed. Off by default.
public sealed class IslandPacketDump
{
    /// <summary>
    /// Counts live only in this instance and are never reset, so each name stops after twelve
    /// records.
    /// </summary>
    const int PerNameCap = 12;
    static readonly HashSet<string> Targets = new(StringComparer.Ordinal)
    {
        "NewBuilding", "FarmableObjectInfo", "FarmBuildingInfo",
        "LaborerObjectInfo", "LaborerObjectJobInfo",
        "ChangeCluster", "Join",
    };

    readonly Dictionary<string, int> _counts = new();
    readonly string _path = Path.Combine(AppPaths.BaseDir, "islands-dump.jsonl");

    public bool Enabled { get; set; }

    public void Observe(CapturedPacket p)
    {
        // Names must match exactly, including case; an empty name is never recorded.
        if (!Enabled || p.Name.Length == 0 || !Targets.Contains(p.Name)) return;
        int n = _counts.GetValueOrDefault(p.Name);
        if (n >= PerNameCap) return;
        // The count rises before the write, so a failed write still uses up one of the twelve
        // slots for that name.
        _counts[p.Name] = n + 1;
        try
        {
            // Sorting parameters by key keeps records of the same packet in the same field order,
            // so two lines can be compared directly.
            var d = new Dictionary<string, object?>
            {
                ["name"] = p.Name, ["kind"] = p.Kind, ["code"] = p.Code,
                ["p"] = p.Parameters.OrderBy(kv => kv.Key)
                          .ToDictionary(kv => kv.Key.ToString(), kv => Describe(kv.Value)),
            };
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.AppendAllText(_path, JsonSerializer.Serialize(d) + "\n", Encoding.UTF8);
        }
        catch { /* diagnostic only */ }
    }

    // Scalars verbatim (ids, names, coords); byte[] as a signature; other
    // sequences as their first items; unknown shapes as a type marker.
    static string Describe(object? v) => v switch
    {
        null => "null",
        string s => "string:" + s,
        byte[] b => $"byte[{b.Length}]:" + Convert.ToHexString(b[..Math.Min(b.Length, 24)]),
        IEnumerable e => v.GetType().Name + ":[" + string.Join(",",
            e.Cast<object?>().Take(8).Select(x => x?.ToString() ?? "null")) + "]",
        _ => $"{v.GetType().Name}:{v}",
    };
}
