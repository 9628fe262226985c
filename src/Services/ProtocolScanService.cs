/*
 * Reads the installed game client's IL2CPP metadata, finds its EventCodes and OperationCodes enums
 * and compares them by name with the enums compiled into this program, reporting added, removed
 * and shifted codes. Scan locates the client, reads the whole file, builds an Il2CppMetadata and
 * asks it for each enum, passing the compiled names so that same-named types can be ranked.
 * Il2CppMetadata indexes every default-value start once in its constructor, and FindEnum then
 * sizes each constant by the gap to the next start. Parse faults throw InvalidDataException, which
 * Scan turns into a failed result.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Reads the <c>EventCodes</c> and <c>OperationCodes</c> enums from the installed client's IL2CPP
/// <c>global-metadata.dat</c> and diffs them by name against PhotonWire's compiled tables. Never throws.
/// </summary>
public sealed class ProtocolScanService
{
    // Codes the program states; when the client puts them elsewhere the read is suspect.
    static readonly (string Enum, string Name, int Code)[] Anchors = [("EventCodes", nameof(EventCodes.NewCharacter), (int)EventCodes.NewCharacter)];

    public ProtocolScanResult Scan(string? clientPathOverride = null)
    {
        try
        {
            var client = AlbionClientLocator.Locate(clientPathOverride);
            // The failure message depends on whether an override path was given: none means the
            // locator found no client, while a given path means that folder held no metadata file.
            if (client is null)
                return ProtocolScanResult.Fail(string.IsNullOrWhiteSpace(clientPathOverride)
                    ? "Game client not found - set its folder in Settings."
                    : $"No global-metadata.dat found under {clientPathOverride}.");
            var bytes = File.ReadAllBytes(client.MetadataPath);
            var meta = Il2CppMetadata.Read(bytes);
            var changes = new List<ProtocolChange>();
            bool low = false;
            // Each pair couples an enum name with the compiled name-to-code table for that enum.
            foreach (var (name, compiled) in new[] { ("EventCodes", Table<EventCodes>()), ("OperationCodes", Table<OperationCodes>()) })
            {
                // If either enum is missing, the throw abandons the whole scan, and the catch
                // below turns it into a failed result.
                var clientCodes = meta.FindEnum(name, compiled.Keys)
                              ?? throw new InvalidDataException($"enum {name} not found in {Path.GetFileName(client.MetadataPath)}");
                changes.AddRange(Diff(name, compiled, clientCodes));
                // The flag is OR-ed, so a single anchor that is missing or has a different code in
                // either enum marks the whole scan low-confidence.
                foreach (var a in Anchors.Where(a => a.Enum == name))
                    low |= !clientCodes.TryGetValue(a.Name, out int c) || c != a.Code;
            }
            // The fingerprint is the first 16 hex characters of the SHA-256 of the bytes read, so
            // an unchanged file gives the same fingerprint.
            return new ProtocolScanResult
            {
                Ok = true,
                ClientVersion = client.Version,
                MetadataPath = client.MetadataPath,
                Fingerprint = Convert.ToHexStringLower(SHA256.HashData(bytes))[..16],
                LowConfidence = low,
                Changes = changes,
            };
        }
        catch (Exception e)
        {
            return ProtocolScanResult.Fail($"Could not read the client's metadata: {e.Message}");
        }
    }

    /// <summary>
    /// Keys are the member names from ToString and values are their integer codes, ready for the
    /// name-based Diff.
    /// </summary>
    static Dictionary<string, int> Table<T>() where T : struct, Enum =>
        Enum.GetValues<T>().ToDictionary(e => e.ToString(), e => Convert.ToInt32(e));

    /// <summary>
    /// For example, an app code of 29 against a client code of 30 for the same name gives Shifted
    /// with AppCode 29 and ClientCode 30; a name found only on one side gives Removed or Added,
    /// with the other code null.
    /// </summary>
    static IEnumerable<ProtocolChange> Diff(string enumName, Dictionary<string, int> app, Dictionary<string, int> client)
    {
        var list = new List<ProtocolChange>();
        foreach (var (name, code) in app)
        {
            if (!client.TryGetValue(name, out int c)) list.Add(new(ProtocolChangeType.Removed, enumName, name, code, null));
            else if (c != code) list.Add(new(ProtocolChangeType.Shifted, enumName, name, code, c));
        }
        foreach (var (name, c) in client)
            if (!app.ContainsKey(name)) list.Add(new(ProtocolChangeType.Added, enumName, name, null, c));
        // Changes are ordered by the numeric value of ProtocolChangeType, then by name with
        // ordinal comparison.
        return list.OrderBy(c => c.Type).ThenBy(c => c.Name, StringComparer.Ordinal);
    }
}

/// <summary>
/// Just enough of the IL2CPP global-metadata layout (v24 to v31) to list enum constants: the
/// header's section table, the string table, type, field and default-value definitions.
/// </summary>
sealed class Il2CppMetadata
{
    /// <summary>
    /// This value must occupy the file's first four bytes.
    /// </summary>
    const uint Sanity = 0xFAB11BAF;
    // Section indexes in the header's (offset, size) table, which starts at byte 8.
    const int SecString = 2, SecParamDefaults = 6, SecFieldDefaults = 7, SecDefaultData = 8, SecFields = 11, SecTypes = 19;

    readonly byte[] _b;
    /// <summary>
    /// The version is kept because type-record layout and constant encoding both depend on it.
    /// </summary>
    readonly int _version;
    readonly Dictionary<int, int> _defaultByField = new(); // field index -> data offset
    readonly int[] _dataStarts;                            // sorted, with the section end

    Il2CppMetadata(byte[] b)
    {
        _b = b;
        // The minimum length covers the 8-byte prefix and 20 section entries of 8 bytes each.
        if (b.Length < 8 + 20 * 8 || U32(0) != Sanity) throw new InvalidDataException("not an IL2CPP metadata file");
        _version = I32(4);
        if (_version is < 24 or > 31) throw new InvalidDataException($"unsupported metadata version {_version}");
        // The section size is added as a final boundary, so the last constant's gap ends at the
        // end of the section.
        var starts = new List<int> { Sec(SecDefaultData).Size };
        var (fdo, fds) = Sec(SecFieldDefaults);
        // Field-default records are 12 bytes long, with the field index at +0 and the data offset
        // at +8.
        for (int p = fdo; p + 12 <= fdo + fds; p += 12)
        {
            _defaultByField[I32(p)] = I32(p + 8);
            starts.Add(I32(p + 8));
        }
        var (pdo, pds) = Sec(SecParamDefaults);
        // Parameter defaults share the data section, so their starts are added only as boundaries
        // that shorten neighbouring gaps.
        for (int p = pdo; p + 12 <= pdo + pds; p += 12) starts.Add(I32(p + 8));
        // Duplicates are removed and the starts sorted so that Constant can binary-search them.
        _dataStarts = starts.Distinct().Order().ToArray();
    }

    public static Il2CppMetadata Read(byte[] bytes) => new(bytes);

    /// <summary>
    /// Every read is bounds-checked, so a truncated file throws instead of reading past the array.
    /// </summary>
    int I32(int at) => at >= 0 && at + 4 <= _b.Length ? BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(at)) : throw new InvalidDataException("truncated metadata");
    uint U32(int at) => (uint)I32(at);
    int U16(int at) => at >= 0 && at + 2 <= _b.Length ? BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(at)) : throw new InvalidDataException("truncated metadata");
    (int Offset, int Size) Sec(int i)
    {
        // Entry i holds its offset at 8 + i*8 and its size 4 bytes later; section 2, for example,
        // spans bytes 24 to 31.
        int o = I32(8 + i * 8), s = I32(12 + i * 8);
        if (o < 0 || s < 0 || (long)o + s > _b.Length) throw new InvalidDataException("bad section table");
        return (o, s);
    }

    string Str(int index)
    {
        var (o, s) = Sec(SecString);
        if (index < 0 || index >= s) throw new InvalidDataException("bad string index");
        // Strings end at a NUL byte; if none is found before the end of the section, the text runs
        // to the section end.
        int end = Array.IndexOf(_b, (byte)0, o + index, s - index);
        return Encoding.UTF8.GetString(_b, o + index, (end < 0 ? o + s : end) - o - index);
    }

    /// <summary>
    /// The constants of the enum called <paramref name="name"/>; with several such types, the one
    /// sharing most names with <paramref name="expected"/>. Null when there is none.
    /// </summary>
    public Dictionary<string, int>? FindEnum(string name, IEnumerable<string> expected)
    {
        // Type definition stride and where fieldStart / field_count sit: v27 dropped byrefTypeIndex.
        int stride = _version >= 27 ? 88 : 92, fieldStart = _version >= 27 ? 32 : 36, fieldCount = stride - 20;
        var (to, ts) = Sec(SecTypes);
        var (fo, fs) = Sec(SecFields);
        Dictionary<string, int>? best = null;
        int bestScore = -1;
        for (int t = to; t + stride <= to + ts; t += stride)
        {
            if (Str(I32(t)) != name) continue;
            // The field count is a 16-bit value located 20 bytes before the end of the record.
            int first = I32(t + fieldStart), count = U16(t + fieldCount);
            // Types whose field range falls outside the fields section are skipped rather than
            // read.
            if (count == 0 || first < 0 || fo + (long)(first + count) * 12 > fo + fs) continue;
            // An enum's first field is value__, so same-named types that are not enums are skipped
            // and the constants begin at the next field.
            if (Str(I32(fo + first * 12)) != "value__") continue;
            var values = new Dictionary<string, int>();
            for (int f = first + 1; f < first + count; f++)
                if (_defaultByField.TryGetValue(f, out int data)) values[Str(I32(fo + f * 12))] = Constant(data);
            int score = expected.Count(values.ContainsKey);
            // Because the comparison is strict, a tie keeps the type found earlier.
            if (score > bestScore) (best, bestScore) = (values, score);
        }
        return best;
    }

    // A constant's length is the gap to the next default value. v29+ stores integers compressed;
    // a read that does not fill the gap is taken as a raw little-endian value of the gap's size.
    int Constant(int dataIndex)
    {
        var (o, s) = Sec(SecDefaultData);
        // With starts [0, 4, 9], dataIndex 4 gives a length of 5; an index missing from the array
        // takes the gap to the section end.
        int i = Array.BinarySearch(_dataStarts, dataIndex);
        int len = i >= 0 && i + 1 < _dataStarts.Length ? _dataStarts[i + 1] - dataIndex : s - dataIndex;
        if (dataIndex < 0 || len <= 0 || dataIndex + len > s) throw new InvalidDataException("bad default value");
        var d = _b.AsSpan(o + dataIndex, len);
        // Compressed decoding is accepted only if it consumes exactly the gap.
        if (_version >= 29 && Compressed(d, out int used, out int v) && used == len) return v;
        // A gap of 3 bytes, or between 5 and 7, is read by the wider case below it; lengths of 8
        // or more are read as int64 and truncated.
        return len switch
        {
            1 => d[0],
            2 => BinaryPrimitives.ReadInt16LittleEndian(d),
            >= 8 => (int)BinaryPrimitives.ReadInt64LittleEndian(d),
            >= 4 => BinaryPrimitives.ReadInt32LittleEndian(d),
            _ => throw new InvalidDataException("bad default value"),
        };
    }

    static bool Compressed(ReadOnlySpan<byte> d, out int used, out int value)
    {
        used = 0; value = 0;
        if (d.IsEmpty) return false;
        uint u;
        byte b = d[0];
        // The prefix bits set the length: 0 gives 1 byte, 10 gives 14 bits over 2 bytes, 110 gives
        // 29 bits over 4 bytes, and 0xF0 is followed by a raw 4-byte little-endian value.
        if ((b & 0x80) == 0) (u, used) = (b, 1);
        else if ((b & 0xC0) == 0x80 && d.Length >= 2) (u, used) = ((uint)(b & 0x3F) << 8 | d[1], 2);
        else if ((b & 0xE0) == 0xC0 && d.Length >= 4) (u, used) = ((uint)(b & 0x1F) << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3], 4);
        else if (b == 0xF0 && d.Length >= 5) (u, used) = (BinaryPrimitives.ReadUInt32LittleEndian(d[1..]), 5);
        else if (b is 0xFE or 0xFF) (u, used) = (b == 0xFE ? uint.MaxValue - 1 : uint.MaxValue, 1);
        else return false;
        // The low bit carries the sign: u=4 gives 2, u=5 gives -3, and uint.MaxValue maps to
        // int.MinValue.
        value = u == uint.MaxValue ? int.MinValue : (u & 1) != 0 ? -(int)(u >> 1) - 1 : (int)(u >> 1);
        return true;
    }
}
