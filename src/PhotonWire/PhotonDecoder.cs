/*
 * Decodes one UDP payload per call under a lock. Datagram walks the header and its commands, and
 * Fragment reassembles split messages in buffers kept between calls. Message parses each complete
 * message with the span-based Reader into a parameter table. The game code read from that table is
 * named by NameFor, which reads name and alias sets that the setters swap in whole. A malformed
 * message costs only that message, while a bad command length ends the rest of the datagram.
 */
using System.Buffers.Binary;
using System.Text;
using VeldeRo.App.Services;
using P = VeldeRo.PhotonWire.Protocol18;

namespace VeldeRo.PhotonWire;

/// <summary>
/// Turns the UDP payloads of the game's Photon traffic into named <see cref="CapturedPacket"/>s:
/// header (with the CRC flag), reliable, unreliable and fragment commands, Protocol18 tables.
/// Names come from the override sets pushed through <see cref="IProtocolOverrideSink"/>, then the
/// compiled tables. Never throws; encrypted messages are skipped and counted.
/// </summary>
public sealed class PhotonDecoder : IProtocolOverrideSink
{
    /// <summary>
    /// MaxMessageLength is 1 &lt;&lt; 22, or 4,194,304 bytes. It caps the declared total of a
    /// fragmented message, so a bogus header cannot force a huge buffer. MaxPendingFragments caps
    /// how many partial messages are held at once.
    /// </summary>
    const int MaxPendingFragments = 64, MaxMessageLength = 1 << 22;

    /// <summary>
    /// Reassembly state for one fragmented message. Got marks the fragment numbers already copied,
    /// so duplicates are ignored, and Left counts the ones still missing.
    /// </summary>
    sealed class Pending(int count, int total)
    {
        public readonly byte[] Buffer = new byte[total];
        public readonly bool[] Got = new bool[count];
        public int Left = count;
    }

    /// <summary>
    /// Serializes Decode calls, because _fragments is shared across datagrams and a Dictionary is
    /// not thread-safe.
    /// </summary>
    readonly object _gate = new();
    readonly Dictionary<int, Pending> _fragments = new();
    /// <summary>
    /// These are replaced whole, never edited, so NameFor reads one consistent set without taking
    /// _gate.
    /// </summary>
    volatile IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();
    volatile IReadOnlyDictionary<string, int> _aliases = new Dictionary<string, int>();
    int _encrypted;

    public int EncryptedSkipped => Volatile.Read(ref _encrypted);

    // The store hands over its live dictionaries and keeps editing them, so each set is copied.
    public void SetNames(IReadOnlyDictionary<string, string> names) => _names = new Dictionary<string, string>(names);
    public void SetAliases(IReadOnlyDictionary<string, int> aliases) => _aliases = new Dictionary<string, int>(aliases);

    /// <summary>Name of a wire code for kind EVENT, REQUEST or RESPONSE: override, alias, compiled, else "".</summary>
    public string NameFor(string kind, int code)
    {
        // REQUEST and RESPONSE share the "OP:" key. A non-empty override wins, and an empty one
        // falls through. An alias maps the wire code to a compiled one: "OP:300" mapped to 260
        // gives "AssetOverview". An unknown code gives "".
        bool ev = kind == "EVENT";
        string key = (ev ? "EVENT:" : "OP:") + code;
        if (_names.TryGetValue(key, out var n) && n.Length > 0) return n;
        return CompiledCodes.NameOf(ev, _aliases.TryGetValue(key, out int app) ? app : code);
    }

    public IReadOnlyList<CapturedPacket> Decode(ReadOnlySpan<byte> udpPayload, DateTime utc)
    {
        var list = new List<CapturedPacket>();
        lock (_gate)
        {
            try { Datagram(udpPayload, utc, list); }
            catch (Exception) { /* truncated or garbage datagram: keep what decoded */ }
        }
        return list;
    }

    void Datagram(ReadOnlySpan<byte> d, DateTime utc, List<CapturedPacket> list)
    {
        // Byte 2 may hold the CRC flag and byte 3 holds the command count. With the flag set, 4
        // checksum bytes follow the 12 header bytes; they are skipped, not verified.
        if (d.Length < 12) return;
        int count = d[3];
        int pos = d[2] == P.CrcFlag ? 16 : 12;
        for (int i = 0; i < count && pos + 12 <= d.Length; i++)
        {
            // Each command has a 12-byte header with its type in byte 0 and, at offset 4, a
            // big-endian total length that includes the header.
            int length = BinaryPrimitives.ReadInt32BigEndian(d.Slice(pos + 4));
            // A length that is too short, or that runs past the datagram, leaves no way to find
            // the next command, so the rest is dropped.
            if (length < 12 || length > d.Length - pos) return;
            var cmd = d.Slice(pos, length);
            pos += length;
            switch (cmd[0])
            {
                // A reliable message starts right after the command header. Unreliable commands
                // carry 4 more header bytes and fragments 20 more, and the length guards ensure
                // those bytes exist. Unknown command types are skipped.
                case P.CmdReliable: Message(cmd[12..], utc, list); break;
                case P.CmdUnreliable when length >= 16: Message(cmd[16..], utc, list); break;
                case P.CmdFragment when length >= 32: Fragment(cmd, utc, list); break;
            }
        }
    }

    void Fragment(ReadOnlySpan<byte> cmd, DateTime utc, List<CapturedPacket> list)
    {
        int start = BinaryPrimitives.ReadInt32BigEndian(cmd.Slice(12));
        int count = BinaryPrimitives.ReadInt32BigEndian(cmd.Slice(16));
        int number = BinaryPrimitives.ReadInt32BigEndian(cmd.Slice(20));
        int total = BinaryPrimitives.ReadInt32BigEndian(cmd.Slice(24));
        int offset = BinaryPrimitives.ReadInt32BigEndian(cmd.Slice(28));
        var data = cmd[32..];
        // The offset test stops a piece from writing past the buffer. For example, a total of 1000
        // with 200 data bytes allows offsets 0 to 800.
        if (count <= 0 || number < 0 || number >= count || total <= 0 || total > MaxMessageLength
            || count > total || offset < 0 || offset > total - data.Length) return;
        // A start number seen again with a different count or total is treated as a new message,
        // and its partial buffer is replaced.
        if (!_fragments.TryGetValue(start, out var p) || p.Got.Length != count || p.Buffer.Length != total)
        {
            // At the cap, the entry the dictionary enumerates first is dropped to make room.
            if (_fragments.Count >= MaxPendingFragments) _fragments.Remove(_fragments.Keys.First());
            _fragments[start] = p = new Pending(count, total);
        }
        if (p.Got[number]) return;
        p.Got[number] = true;
        data.CopyTo(p.Buffer.AsSpan(offset));
        // Completion counts fragment numbers, not bytes covered. A 1000-byte message sent in
        // 400-byte pieces completes once numbers 0, 1 and 2 have arrived at offsets 0, 400 and
        // 800.
        if (--p.Left > 0) return;
        _fragments.Remove(start);
        Message(p.Buffer, utc, list);
    }

    void Message(ReadOnlySpan<byte> m, DateTime utc, List<CapturedPacket> list)
    {
        if (m.Length < 2 || m[0] != P.Signature) return;
        // Encrypted payloads cannot be parsed, so they are only counted for EncryptedSkipped.
        if ((m[1] & P.EncryptedFlag) != 0) { Interlocked.Increment(ref _encrypted); return; }
        try
        {
            var r = new Reader(m[2..]);
            byte type = m[1];
            if (type is not (P.Request or P.Response or P.Event)) return;
            int code = r.U8();
            // A response carries a 16-bit return code and a typed debug value before its table.
            // Both are read only to move past them.
            if (type == P.Response)
            {
                r.I16();
                r.Value(r.U8());
            }
            var p = r.Table();
            string kind = type == P.Event ? "EVENT" : type == P.Request ? "REQUEST" : "RESPONSE";
            // The header byte is only a fallback, and the writer puts 1 there. The game code from
            // parameter 252 (events) or 253 (operations) replaces it when it is an integer that
            // fits the short stored in CapturedPacket. So 351 replaces 1, while 70000 keeps the
            // header code.
            if (p.GetValueOrDefault(type == P.Event ? P.EventCodeKey : P.OperationCodeKey).ObjectToLong() is { } game
                and >= short.MinValue and <= short.MaxValue) code = (int)game;
            list.Add(new CapturedPacket(utc, kind, (short)code, NameFor(kind, code), p));
        }
        catch (Exception) { /* malformed message: skipped, the rest of the datagram still decodes */ }
    }

    /// <summary>
    /// Every read goes through Take, which throws FormatException when the buffer is short, so
    /// Message's catch drops the message.
    /// </summary>
    ref struct Reader(ReadOnlySpan<byte> s)
    {
        readonly ReadOnlySpan<byte> _s = s;
        int _p;

        int Remaining => _s.Length - _p;
        ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || n > Remaining) throw new FormatException("truncated");
            var r = _s.Slice(_p, n);
            _p += n;
            return r;
        }
        public byte U8() => Take(1)[0];
        public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        /// <summary>
        /// An unsigned base-128 varint: low seven bits first, and a set high bit means more bytes
        /// follow. The bytes 0xAC 0x02 give 0x2C + (2 &lt;&lt; 7) = 300. More than maxBytes bytes
        /// throws.
        /// </summary>
        ulong VarU(int maxBytes)
        {
            ulong v = 0;
            for (int shift = 0, i = 0; i < maxBytes; i++, shift += 7)
            {
                byte b = U8();
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
            throw new FormatException("varint");
        }
        /// <summary>
        /// Rejects any count the remaining bytes cannot hold, before an array is allocated. The
        /// limit is at most 8 items per byte, for packed bools, and at least minBytesPerItem bytes
        /// each when that is above zero. With 10 bytes left, Count(4) allows at most 2.
        /// </summary>
        int Count(int minBytesPerItem = 1)
        {
            ulong n = VarU(5);
            if (n > (ulong)Remaining * 8 || (minBytesPerItem > 0 && n * (ulong)minBytesPerItem > (ulong)Remaining))
                throw new FormatException("count");
            return (int)n;
        }
        /// <summary>
        /// Zigzag decoding maps 0, 1, 2, 3 to 0, -1, 1, -2.
        /// </summary>
        int ZigInt() { uint v = (uint)VarU(5); return (int)(v >> 1) ^ -(int)(v & 1); }
        long ZigLong() { ulong v = VarU(10); return (long)(v >> 1) ^ -(long)(v & 1); }
        string Str() => Encoding.UTF8.GetString(Take(Count()));

        /// <summary>
        /// Reads a one-byte entry count, then each entry as key byte, type byte and value. A
        /// repeated key keeps its last value, and null values are stored.
        /// </summary>
        public Dictionary<byte, object> Table()
        {
            int n = U8();
            var p = new Dictionary<byte, object>(n);
            for (int i = 0; i < n; i++)
            {
                byte key = U8();
                p[key] = Value(U8())!;
            }
            return p;
        }


        public object? Value(byte t)
        {
            switch (t)
            {
                case P.Unknown or P.Null: return null;
                case P.Bool: return U8() != 0;
                case P.Byte: return U8();
                case P.Short: return I16();
                case P.Float: return BinaryPrimitives.ReadSingleLittleEndian(Take(4));
                case P.Double: return BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
                case P.String: return Str();
                case P.CompressedInt: return ZigInt();
                case P.CompressedLong: return ZigLong();
                // Types from Int1 to Long2Neg hold a one- or two-byte magnitude, and the Neg
                // variants negate it: Int1Neg with byte 5 gives -5.
                case P.Int1: return (int)U8();
                case P.Int1Neg: return -(int)U8();
                case P.Int2: return (int)U16();
                case P.Int2Neg: return -(int)U16();
                case P.Long1: return (long)U8();
                case P.Long1Neg: return -(long)U8();
                case P.Long2: return (long)U16();
                case P.Long2Neg: return -(long)U16();
                // The type byte is read and dropped, and the length-prefixed body is returned as
                // raw bytes.
                case P.Custom: U8(); return Take(Count()).ToArray();
                // Entries use the declared key and value types, except that Unknown means each key
                // or value carries its own type byte. A null key throws, because a Dictionary
                // cannot hold one.
                case P.Dictionary:
                {
                    byte kt = U8(), vt = U8();
                    int n = Count(0);
                    var d = new Dictionary<object, object?>();
                    for (int i = 0; i < n; i++)
                    {
                        var k = Value(kt == P.Unknown ? U8() : kt) ?? throw new FormatException("null key");
                        d[k] = Value(vt == P.Unknown ? U8() : vt);
                    }
                    return d;
                }
                case P.Hashtable:
                {
                    // Every entry carries a type byte for its key and one for its value, so each
                    // needs at least 2 bytes.
                    int n = Count(2);
                    var d = new Dictionary<object, object?>();
                    for (int i = 0; i < n; i++)
                    {
                        var k = Value(U8()) ?? throw new FormatException("null key");
                        d[k] = Value(U8());
                    }
                    return d;
                }
                case P.ObjectArray:
                {
                    var a = new object?[Count()];
                    for (int i = 0; i < a.Length; i++) a[i] = Value(U8());
                    return a;
                }
                case P.False: return false;
                case P.True: return true;
                case P.ShortZero: return (short)0;
                case P.IntZero: return 0;
                case P.LongZero: return 0L;
                case P.FloatZero: return 0f;
                case P.DoubleZero: return 0d;
                case P.ByteZero: return (byte)0;
                case P.Array:
                {
                    int n = Count(0);
                    byte et = U8();
                    var a = new object?[n];
                    for (int i = 0; i < n; i++) a[i] = Value(et);
                    return a;
                }
                case P.BoolArray:
                {
                    int n = Count(0);
                    var bits = Take((n + 7) / 8);
                    var a = new bool[n];
                    // Bits are packed eight per byte, lowest bit first, so item 10 is bit 2 of
                    // byte 1.
                    for (int i = 0; i < n; i++) a[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
                    return a;
                }
                case P.ByteArray: return Take(Count()).ToArray();
                case P.ShortArray:
                {
                    var a = new short[Count(2)];
                    for (int i = 0; i < a.Length; i++) a[i] = I16();
                    return a;
                }
                case P.FloatArray:
                {
                    var a = new float[Count(4)];
                    for (int i = 0; i < a.Length; i++) a[i] = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
                    return a;
                }
                case P.DoubleArray:
                {
                    var a = new double[Count(8)];
                    for (int i = 0; i < a.Length; i++) a[i] = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
                    return a;
                }
                case P.StringArray:
                {
                    var a = new string[Count()];
                    for (int i = 0; i < a.Length; i++) a[i] = Str();
                    return a;
                }
                case P.IntArray:
                {
                    var a = new int[Count()];
                    for (int i = 0; i < a.Length; i++) a[i] = ZigInt();
                    return a;
                }
                case P.LongArray:
                {
                    var a = new long[Count()];
                    for (int i = 0; i < a.Length; i++) a[i] = ZigLong();
                    return a;
                }
                default: throw new FormatException($"type {t}");
            }
        }
    }
}
