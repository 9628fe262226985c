/*
 * Builds bytes in the layout PhotonDecoder parses, from the inside out. Event, Request and
 * Response make a message whose parameter table gets the game code added. Reliable, Unreliable or
 * Fragments wrap that message in commands, and Datagram prefixes the header. WriteValue encodes
 * each parameter in a compact Protocol18 form the decoder's Reader reads back.
 */
using System.Buffers.Binary;
using System.Text;
using P = VeldeRo.PhotonWire.Protocol18;

namespace VeldeRo.PhotonWire;

/// <summary>
/// Encodes Photon datagrams the way <see cref="PhotonDecoder"/> reads them: messages (game code in
/// parameter 252 of an event, 253 of an operation), commands, fragments and the datagram header.
/// </summary>
public static class PhotonWriter
{
    /// <summary>
    /// The header code byte is always 1, and the game code travels as a short in parameter 252 or
    /// 253, which the decoder prefers.
    /// </summary>
    public static byte[] Event(int code, IReadOnlyDictionary<byte, object?> p) =>
        Message(P.Event, 1, p, P.EventCodeKey, code, null);

    public static byte[] Request(int code, IReadOnlyDictionary<byte, object?> p) =>
        Message(P.Request, 1, p, P.OperationCodeKey, code, null);

    /// <summary>
    /// The return code and debug message sit between the header and the table, where the decoder
    /// reads and discards them.
    /// </summary>
    public static byte[] Response(int code, IReadOnlyDictionary<byte, object?> p, short returnCode = 0, string? debugMessage = null) =>
        Message(P.Response, 1, p, P.OperationCodeKey, code, (returnCode, debugMessage));

    /// <summary>An encrypted message: the signature, msgType with the encrypted bit, opaque bytes.</summary>
    public static byte[] Encrypted(byte msgType, ReadOnlySpan<byte> cipher) =>
        [P.Signature, (byte)(msgType | P.EncryptedFlag), .. cipher];

    public static byte[] Reliable(byte[] message, int seq, byte channel = 0) => Command(P.CmdReliable, channel, seq, [], message);

    /// <summary>
    /// The 4 extra header bytes repeat seq; the decoder skips them to reach the message at offset
    /// 16.
    /// </summary>
    public static byte[] Unreliable(byte[] message, int seq, byte channel = 0)
    {
        var useq = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(useq, seq);
        return Command(P.CmdUnreliable, channel, seq, useq, message);
    }

    /// <summary>The message split into fragment commands of at most <paramref name="size"/> bytes each.</summary>
    public static List<byte[]> Fragments(byte[] message, int startSeq, int size, byte channel = 0)
    {
        // Ceiling division: a 1000-byte message with size 400 gives 3 fragments, the last holding
        // 200 bytes. An empty message gives none.
        int count = (message.Length + size - 1) / size;
        var list = new List<byte[]>(count);
        for (int i = 0; i < count; i++)
        {
            // These 20 bytes are the fields the decoder reads at offsets 12 to 28. Every fragment
            // repeats startSeq so all of them share one reassembly buffer, while each command's
            // own sequence number is startSeq + i.
            var head = new byte[20];
            BinaryPrimitives.WriteInt32BigEndian(head, startSeq);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), count);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(8), i);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(12), message.Length);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(16), i * size);
            list.Add(Command(P.CmdFragment, channel, startSeq + i, head,
                message.AsSpan(i * size, Math.Min(size, message.Length - i * size)).ToArray()));
        }
        return list;
    }

    /// <summary>A datagram: the 12-byte header (with 4 checksum bytes when <paramref name="crc"/>), then the commands.</summary>
    public static byte[] Datagram(IReadOnlyList<byte[]> commands, bool crc = false, ushort peerId = 0, int timestamp = 0)
    {
        var o = new List<byte>(crc ? 16 : 12);
        o.Add((byte)(peerId >> 8)); o.Add((byte)peerId);
        o.Add(crc ? P.CrcFlag : (byte)0); o.Add((byte)commands.Count);
        Be(o, timestamp); Be(o, 0);
        if (crc) Be(o, 0); // checksum field; the decoder skips it
        foreach (var c in commands) o.AddRange(c);
        return o.ToArray();
    }

    static byte[] Command(byte type, byte channel, int seq, byte[] extra, byte[] payload)
    {
        // The command header is the type, the channel, two zero bytes, the big-endian total length
        // including these 12 bytes, and the sequence number. A 30-byte reliable message gives a
        // length of 42.
        var o = new List<byte>(12 + extra.Length + payload.Length) { type, channel, 0, 0 };
        Be(o, 12 + extra.Length + payload.Length);
        Be(o, seq);
        o.AddRange(extra);
        o.AddRange(payload);
        return o.ToArray();
    }

    static byte[] Message(byte type, byte photonCode, IReadOnlyDictionary<byte, object?> p, byte codeKey, int code,
        (short Rc, string? Debug)? response)
    {
        var o = new List<byte> { P.Signature, type, photonCode };
        if (response is { } r)
        {
            // Written low byte first, to match the decoder's little-endian I16.
            o.Add((byte)r.Rc); o.Add((byte)(r.Rc >> 8));
            WriteValue(o, r.Debug);
        }
        // The code is added on a copy, so it overrides any caller value at that key and leaves the
        // caller's dictionary unchanged.
        var all = new Dictionary<byte, object?>(p) { [codeKey] = (short)code };
        o.Add((byte)all.Count);
        foreach (var (k, v) in all) { o.Add(k); WriteValue(o, v); }
        return o.ToArray();
    }

    static void Be(List<byte> o, int v) { o.Add((byte)(v >> 24)); o.Add((byte)(v >> 16)); o.Add((byte)(v >> 8)); o.Add((byte)v); }

    /// <summary>
    /// Low seven bits first, with the high bit set while more follow; 300 becomes 0xAC 0x02.
    /// </summary>
    static void VarU(List<byte> o, ulong v)
    {
        while (v >= 0x80) { o.Add((byte)(v | 0x80)); v >>= 7; }
        o.Add((byte)v);
    }
    /// <summary>
    /// Zigzag folds the sign into bit 0, so 0, -1, 1, -2 become 0, 1, 2, 3.
    /// </summary>
    static void ZigInt(List<byte> o, int v) => VarU(o, (uint)((v << 1) ^ (v >> 31)));
    static void ZigLong(List<byte> o, long v) => VarU(o, (ulong)((v << 1) ^ (v >> 63)));
    static void Str(List<byte> o, string s) { var b = Encoding.UTF8.GetBytes(s); VarU(o, (ulong)b.Length); o.AddRange(b); }
    static void F32(List<byte> o, float v) => Le32(o, BitConverter.SingleToInt32Bits(v));
    /// <summary>
    /// Writes the low word, then the high word, each little-endian, giving the 8 little-endian
    /// bytes the decoder reads.
    /// </summary>
    static void F64(List<byte> o, double v) { long b = BitConverter.DoubleToInt64Bits(v); Le32(o, (int)b); Le32(o, (int)(b >> 32)); }
    static void Le32(List<byte> o, int bits) => Be(o, BinaryPrimitives.ReverseEndianness(bits));
    static void Le16(List<byte> o, short v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }

    /// <summary>One typed Protocol18 value: type code, then the value (ints and longs in their compact forms).</summary>
    public static void WriteValue(List<byte> o, object? v)
    {
        switch (v)
        {
            case null: o.Add(P.Null); break;
            case bool b: o.Add(b ? P.True : P.False); break;
            case byte b: if (b == 0) o.Add(P.ByteZero); else { o.Add(P.Byte); o.Add(b); } break;
            case short s: if (s == 0) o.Add(P.ShortZero); else { o.Add(P.Short); Le16(o, s); } break;
            // Picks the shortest form. 0 is IntZero alone. Magnitudes up to 255 take Int1 or
            // Int1Neg plus one byte, and up to 65535 Int2 or Int2Neg plus two bytes; anything
            // larger is a zigzag varint. So -300 becomes Int2Neg, 0x2C, 0x01. Taking the magnitude
            // as long keeps int.MinValue from overflowing.
            case int i:
                if (i == 0) o.Add(P.IntZero);
                else if (Math.Abs((long)i) <= byte.MaxValue) { o.Add(i > 0 ? P.Int1 : P.Int1Neg); o.Add((byte)Math.Abs(i)); }
                else if (Math.Abs((long)i) <= ushort.MaxValue) { o.Add(i > 0 ? P.Int2 : P.Int2Neg); Le16(o, (short)(ushort)Math.Abs(i)); }
                else { o.Add(P.CompressedInt); ZigInt(o, i); }
                break;
            // The same ladder applies to longs. Range patterns decide the branch, so long.MinValue
            // reaches the varint branch without calling Math.Abs, which would throw for it.
            case long l:
                if (l == 0) o.Add(P.LongZero);
                else if (l is >= -byte.MaxValue and <= byte.MaxValue) { o.Add(l > 0 ? P.Long1 : P.Long1Neg); o.Add((byte)Math.Abs(l)); }
                else if (l is >= -ushort.MaxValue and <= ushort.MaxValue) { o.Add(l > 0 ? P.Long2 : P.Long2Neg); Le16(o, (short)(ushort)Math.Abs(l)); }
                else { o.Add(P.CompressedLong); ZigLong(o, l); }
                break;
            case float f:
                if (f == 0) o.Add(P.FloatZero);
                else { o.Add(P.Float); F32(o, f); }
                break;
            case double d:
                if (d == 0) o.Add(P.DoubleZero);
                else { o.Add(P.Double); F64(o, d); }
                break;
            case string s: o.Add(P.String); Str(o, s); break;
            case byte[] a: o.Add(P.ByteArray); VarU(o, (ulong)a.Length); o.AddRange(a); break;
            case bool[] a:
                o.Add(P.BoolArray); VarU(o, (ulong)a.Length);
                for (int i = 0; i < a.Length; i += 8)
                {
                    byte bits = 0;
                    for (int j = 0; j < 8 && i + j < a.Length; j++) if (a[i + j]) bits |= (byte)(1 << j);
                    o.Add(bits);
                }
                break;
            case short[] a: o.Add(P.ShortArray); VarU(o, (ulong)a.Length); foreach (var x in a) Le16(o, x); break;
            case float[] a:
                o.Add(P.FloatArray); VarU(o, (ulong)a.Length);
                foreach (var x in a) F32(o, x);
                break;
            case double[] a:
                o.Add(P.DoubleArray); VarU(o, (ulong)a.Length);
                foreach (var x in a) F64(o, x);
                break;
            // This case must come before object?[], since array covariance would let object?[]
            // match a string[].
            case string[] a: o.Add(P.StringArray); VarU(o, (ulong)a.Length); foreach (var x in a) Str(o, x); break;
            case int[] a: o.Add(P.IntArray); VarU(o, (ulong)a.Length); foreach (var x in a) ZigInt(o, x); break;
            case long[] a: o.Add(P.LongArray); VarU(o, (ulong)a.Length); foreach (var x in a) ZigLong(o, x); break;
            case object?[] a: o.Add(P.ObjectArray); VarU(o, (ulong)a.Length); foreach (var x in a) WriteValue(o, x); break;
            // Any IDictionary, generic ones included, is written as a Hashtable with typed keys
            // and values.
            case System.Collections.IDictionary d:
                o.Add(P.Hashtable); VarU(o, (ulong)d.Count);
                foreach (System.Collections.DictionaryEntry e in d) { WriteValue(o, e.Key); WriteValue(o, e.Value); }
                break;
            // Goes out as a 16-byte ByteArray, which ObjectToGuid turns back into a Guid.
            case Guid g: WriteValue(o, g.ToByteArray()); break;
            default: throw new ArgumentException($"no Protocol18 encoding for {v.GetType().Name}");
        }
    }
}
