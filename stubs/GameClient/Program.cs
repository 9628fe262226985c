// Stand-in for the installed game client: writes a game folder whose IL2CPP global-metadata.dat
// (format version 29) holds the EventCodes and OperationCodes enums, derived from the program's
// compiled tables with a few names shifted, added and removed. No file of the real game is used.
using System.Buffers.Binary;
using System.Text;
using VeldeRo.PhotonWire;

namespace VeldeRo.Stubs.GameClient;

public static class StandInClient
{
    public const string Version = "1.0.29-standin";
    /// <summary>The added world-event name; the game-server stand-in sends it when it speaks as this client.</summary>
    public const string WorldEvent = "WorldEventStateChanged";

    /// <summary>Where AlbionClientLocator looks on Linux when Settings name no path.</summary>
    public static string DefaultDir(string home) => Path.Combine(home, "Games", "AlbionStandIn");

    /// <summary>The client's tables: (enum, name, code). <paramref name="shiftAnchor"/> moves NewCharacter too.</summary>
    public static List<(string Enum, string Name, int Code)> Tables(bool shiftAnchor = false)
    {
        var ev = Enum.GetValues<EventCodes>().ToDictionary(e => e.ToString(), e => (int)e);
        var op = Enum.GetValues<OperationCodes>().ToDictionary(e => e.ToString(), e => (int)e);
        ev[nameof(EventCodes.UpdateFame)] = 88;                   // shifted
        ev[nameof(EventCodes.PartyPlayerLeft)] = 216;             // shifted
        ev.Remove(nameof(EventCodes.FarmBuildingInfo));           // removed
        ev["NewLootChest"] = 400;                                 // added
        ev[WorldEvent] = 401;                                     // added: a world-event signal
        op[nameof(OperationCodes.ChangeCluster)] = 36;            // shifted
        op.Remove(nameof(OperationCodes.ReadMail));               // removed
        op["GetClusterMapInfo"] = 301;                            // added
        if (shiftAnchor) ev[nameof(EventCodes.NewCharacter)] = 30;
        return ev.Select(kv => ("EventCodes", kv.Key, kv.Value))
            .Concat(op.Select(kv => ("OperationCodes", kv.Key, kv.Value))).ToList();
    }

    /// <summary>Writes the game folder (version.txt and Client_Data/il2cpp_data/Metadata/global-metadata.dat); returns the metadata path.</summary>
    public static string Write(string gameDir, bool shiftAnchor = false)
    {
        var meta = Path.Combine(gameDir, "Client_Data", "il2cpp_data", "Metadata", "global-metadata.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(meta)!);
        File.WriteAllText(Path.Combine(gameDir, "version.txt"), Version + "\n");
        File.WriteAllBytes(meta, Metadata(Tables(shiftAnchor)));
        return meta;
    }

    // v29 layout: header (sanity, version, 32 offset/size pairs), then the string table, field
    // definitions (name, type, token), field default values (field, type, data), the default-value
    // data (compressed ints) and type definitions (88 bytes each).
    static byte[] Metadata(List<(string Enum, string Name, int Code)> tables)
    {
        var strings = new MemoryStream();
        var index = new Dictionary<string, int>();
        int Str(string s)
        {
            if (index.TryGetValue(s, out int i)) return i;
            index[s] = i = (int)strings.Length;
            strings.Write(Encoding.UTF8.GetBytes(s));
            strings.WriteByte(0);
            return i;
        }
        Str("");
        var fields = new List<(int Name, int Token)>();
        var defaults = new List<(int Field, int Data)>();
        var data = new MemoryStream();
        var types = new List<(int Name, int Namespace, int FieldStart, int FieldCount)>();
        void Type(string ns, string name, IEnumerable<(string Name, int? Value)> members)
        {
            int start = fields.Count;
            foreach (var (m, v) in members)
            {
                if (v is int value)
                {
                    defaults.Add((fields.Count, (int)data.Length));
                    data.Write(CompressedInt(value));
                }
                fields.Add((Str(m), 0x04000000 + fields.Count + 1));
            }
            types.Add((Str(name), Str(ns), start, fields.Count - start));
        }
        // A class and an unrelated enum first, so the reader has to pick the right types.
        Type("Game.Net", "PacketHandler", [("_queue", null), ("_peer", null)]);
        Type("Game.Net", "EventCodes", [("_handlers", null)]); // a class of the same name, not an enum
        Type("Game.World", "ClusterType", [("value__", null), ("Island", 1), ("City", 2)]);
        foreach (var en in new[] { "EventCodes", "OperationCodes" })
            Type("Game.Net.Protocol", en, new[] { ("value__", (int?)null) }
                .Concat(tables.Where(t => t.Enum == en).OrderBy(t => t.Code).Select(t => (t.Name, (int?)t.Code))));

        const int pairs = 32, header = 8 + pairs * 8;
        var sections = new byte[pairs][];
        sections[2] = strings.ToArray();
        sections[7] = Rows(defaults.Select(d => new[] { d.Field, 0, d.Data }));
        sections[8] = data.ToArray();
        sections[11] = Rows(fields.Select(f => new[] { f.Name, 0, f.Token }));
        sections[19] = Types(types);
        var file = new MemoryStream();
        file.Write(new byte[header]);
        var head = new byte[header];
        BinaryPrimitives.WriteUInt32LittleEndian(head, 0xFAB11BAF);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), 29);
        for (int i = 0; i < pairs; i++)
        {
            var s = sections[i] ?? [];
            BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(8 + i * 8), (int)file.Length);
            BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(12 + i * 8), s.Length);
            file.Write(s);
            while (file.Length % 4 != 0) file.WriteByte(0);
        }
        file.Position = 0;
        file.Write(head);
        return file.ToArray();
    }

    static byte[] Rows(IEnumerable<int[]> rows)
    {
        var o = new List<byte>();
        foreach (var r in rows) foreach (var v in r) o.AddRange(BitConverter.GetBytes(v));
        return o.ToArray();
    }

    // Il2CppTypeDefinition, v27+: 16 int32 (name, namespace, byval, declaring, parent, element,
    // generic container, flags, fieldStart, methodStart, eventStart, propertyStart, nestedTypesStart,
    // interfacesStart, vtableStart, interfaceOffsetsStart), 8 uint16 counts, bitfield, token.
    static byte[] Types(List<(int Name, int Namespace, int FieldStart, int FieldCount)> types)
    {
        var o = new byte[types.Count * 88];
        for (int i = 0; i < types.Count; i++)
        {
            var t = o.AsSpan(i * 88, 88);
            var (name, ns, start, count) = types[i];
            int[] ints = [name, ns, i, -1, 0, -1, -1, 0x101, start, -1, -1, -1, -1, -1, -1, -1];
            for (int k = 0; k < ints.Length; k++) BinaryPrimitives.WriteInt32LittleEndian(t[(k * 4)..], ints[k]);
            BinaryPrimitives.WriteUInt16LittleEndian(t[68..], (ushort)count);
            BinaryPrimitives.WriteUInt32LittleEndian(t[84..], 0x02000001u + (uint)i);
        }
        return o;
    }

    // The signed compressed int of metadata v29+: zig-zag like sign bit, then a 1, 2, 4 or 5 byte form.
    static byte[] CompressedInt(int v)
    {
        uint u = v < 0 ? ((uint)(-(v + 1)) << 1) | 1 : (uint)v << 1;
        if (u < 0x80) return [(byte)u];
        if (u < 0x4000) return [(byte)(0x80 | (u >> 8)), (byte)u];
        if (u < 0x20000000) return [(byte)(0xC0 | (u >> 24)), (byte)(u >> 16), (byte)(u >> 8), (byte)u];
        var b = new byte[5];
        b[0] = 0xF0;
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1), u);
        return b;
    }

    public static int Main(string[] args)
    {
        bool shift = args.Contains("--shift-anchor");
        var dir = args.FirstOrDefault(a => !a.StartsWith("--"))
                  ?? DefaultDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var meta = Write(dir, shift);
        Console.WriteLine($"stand-in client v{Version} written to {dir}");
        Console.WriteLine($"  metadata {meta}");
        foreach (var (en, name, code) in Tables(shift).OrderBy(t => t.Enum).ThenBy(t => t.Code))
            Console.WriteLine($"  {en,-14} {name} = {code}");
        return 0;
    }
}
