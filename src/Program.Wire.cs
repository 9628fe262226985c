/*
 * Runs a self-check of the Photon decoder. It builds datagrams with PhotonWriter, feeds them
 * through one shared PhotonDecoder and compares the CapturedPacket list that comes back with what
 * was written. The cases cover typed values and arrays, requests and responses, several commands
 * in one datagram, fragments arriving out of order, the CRC flag, encrypted messages, truncated
 * and random input, compact Protocol18 numbers, names and aliases, and four object conversions.
 * Because the decoder is shared, its counters and name tables carry from one case to the next.
 * Each case prints PASS or FAIL, and the method returns 0 only when every case passed.
 */
using VeldeRo.App.Services;
using VeldeRo.PhotonWire;

namespace VeldeRo.App;

partial class Program
{
    // Hand-built datagrams through the real decoder: framing, values, names and conversions.
    static int WireCheck()
    {
        bool pass = true;
        // Any single false result clears pass for good, so one failure makes the whole run return
        // 1.
        void Check(string label, bool ok, string detail = "")
        {
            // The detail text is printed only on a failure, and only when it is not empty.
            Console.WriteLine($"wire-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        // A fixed timestamp lets each check compare a packet's Utc exactly with the time handed to
        // Decode.
        var t0 = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        static byte[] Dg(params byte[][] commands) => PhotonWriter.Datagram(commands);
        // Renders packets as Kind/Code/Name joined by commas. It serves as the failure detail, and
        // in the multi-command case it is also the value compared.
        string Show(IReadOnlyList<CapturedPacket> ps) => string.Join(",", ps.Select(p => $"{p.Kind}/{p.Code}/{p.Name}"));

        // --- an event with typed values ---
        var dec = new PhotonDecoder();
        var guid = Guid.NewGuid();
        // The values mix scalar types, an explicit null, GUID bytes and three arrays.
        // 3_000_000_000 does not fit in an int, so the long[] must keep 64-bit elements.
        var ev = PhotonWriter.Event((int)EventCodes.NewCharacter, new Dictionary<byte, object?>
        {
            [0] = 4_000_000_000L, [1] = "Alice", [7] = guid.ToByteArray(), [8] = null, [17] = 1.25f,
            [10] = new long[] { 1, -2, 3_000_000_000 }, [11] = new[] { "a", "b" }, [12] = new[] { 0, 200, -70_000 },
        });
        var got = dec.Decode(Dg(PhotonWriter.Reliable(ev, 1)), t0);
        var p0 = got.FirstOrDefault();
        Check("event -> EVENT 29 NewCharacter", got.Count == 1 && p0!.Kind == "EVENT" && p0.Code == (short)EventCodes.NewCharacter
            && p0.Name == "NewCharacter" && p0.Utc == t0, Show(got));
        // ContainsKey(8) requires the null value to arrive as a present key, not as a missing one.
        Check("event values: long, string, GUID bytes, null, float",
            p0 != null && p0.Parameters[0] is long l && l == 4_000_000_000L && p0.Parameters[1] is "Alice"
            && p0.Parameters[7].ObjectToGuid() == guid && p0.Parameters.ContainsKey(8) && p0.Parameters[8] is null
            && p0.Parameters[17] is float f && f == 1.25f);
        // The arrays must come back as typed long[], string[] and int[], not as object arrays.
        Check("event arrays are CLR arrays", p0 != null && p0.Parameters[10] is long[] { Length: 3 } la && la[2] == 3_000_000_000
            && p0.Parameters[11] is string[] { Length: 2 } && p0.Parameters[12] is int[] ia && ia.SequenceEqual([0, 200, -70_000]));

        // --- request and response ---
        var req = PhotonWriter.Request((int)OperationCodes.FarmableHarvest, new Dictionary<byte, object?> { [0] = 17, [255] = (byte)9 });
        var resp = PhotonWriter.Response((int)OperationCodes.FarmableHarvest,
            new Dictionary<byte, object?> { [0] = new[] { "T4_CARROT" }, [1] = new[] { 6 }, [255] = (byte)9 }, returnCode: 0, debugMessage: "ok");
        // The request and the response travel in separate datagrams and are concatenated, so the
        // request must be got[0].
        got = dec.Decode(Dg(PhotonWriter.Reliable(req, 2)), t0).Concat(dec.Decode(Dg(PhotonWriter.Reliable(resp, 3)), t0)).ToList();
        Check("request -> REQUEST FarmableHarvest", got.Count == 2 && got[0] is { Kind: "REQUEST", Name: "FarmableHarvest" }
            && got[0].Code == (short)OperationCodes.FarmableHarvest && got[0].Parameters[0] is 17, Show(got));
        Check("response -> RESPONSE FarmableHarvest with its table", got.Count == 2 && got[1] is { Kind: "RESPONSE", Name: "FarmableHarvest" }
            && got[1].Parameters[0] is string[] { Length: 1 } && got[1].Parameters[1] is int[] && got[1].Parameters[255] is (byte)9, Show(got));

        // --- several commands in one datagram, unreliable and non-message commands among them ---
        var ack = new byte[20]; ack[0] = 1; ack[7] = 20;
        var fame = PhotonWriter.Event((int)EventCodes.UpdateFame, new Dictionary<byte, object?> { [1] = 123L });
        var money = PhotonWriter.Event((int)EventCodes.UpdateMoney, new Dictionary<byte, object?> { [1] = 5L });
        // The datagram holds a reliable event, the 20-byte ack command, an unreliable event and a
        // reliable request. The expected string lists three packets in command order, so the ack
        // must yield nothing.
        got = dec.Decode(Dg(PhotonWriter.Reliable(fame, 4), ack, PhotonWriter.Unreliable(money, 5), PhotonWriter.Reliable(req, 6)), t0);
        Check("several commands in one datagram, in order", Show(got) ==
            $"EVENT/{(int)EventCodes.UpdateFame}/UpdateFame,EVENT/{(int)EventCodes.UpdateMoney}/UpdateMoney,REQUEST/{(int)OperationCodes.FarmableHarvest}/FarmableHarvest", Show(got));

        // --- a long message in fragments, out of order, across datagrams ---
        var big = PhotonWriter.Response((int)OperationCodes.AuctionGetOffers, new Dictionary<byte, object?>
            { [0] = Enumerable.Range(0, 40).Select(i => $"{{\"Id\":{i},\"ItemTypeId\":\"T4_BAG\"}}").ToArray() });
        var frags = PhotonWriter.Fragments(big, 100, 300);
        // Counts packets produced before the last missing fragment arrives; the check needs this
        // to stay 0.
        int early = 0;
        // Sends fragment 2, then 0, then 3 to the end, holding back fragment 1. With 6 fragments
        // the order is 2,0,3,4,5. Fewer than 3 fragments would make Enumerable.Range throw.
        foreach (var i in new[] { 2, 0 }.Concat(Enumerable.Range(3, frags.Count - 3)))
            early += dec.Decode(Dg(frags[i]), t0).Count;
        got = dec.Decode(Dg(frags[1], frags[0]), t0); // the last missing piece, plus a resent one
        // Requiring "Id":39 in the last of 40 strings shows that every piece was joined in order.
        Check($"{frags.Count} fragments out of order -> one message after the last", early == 0 && got.Count == 1
            && got[0].Name == "AuctionGetOffers" && got[0].Parameters[0] is string[] { Length: 40 } s && s[39].Contains("\"Id\":39"),
            $"early {early}, got {Show(got)}");

        // --- CRC flag ---
        got = dec.Decode(PhotonWriter.Datagram([PhotonWriter.Reliable(fame, 7)], crc: true), t0);
        Check("CRC-flagged header", got.Count == 1 && got[0].Name == "UpdateFame", Show(got));

        // --- encrypted message skipped and counted ---
        int enc0 = dec.EncryptedSkipped;
        // The encrypted command comes first, so decoding must step past it and still return the
        // money event.
        got = dec.Decode(Dg(PhotonWriter.Reliable(PhotonWriter.Encrypted(4, [1, 2, 3, 4, 5, 6, 7, 8]), 8), PhotonWriter.Reliable(money, 9)), t0);
        // The counter is cumulative on the shared decoder, so it is compared with the value read
        // just before.
        Check("encrypted message skipped and counted", got.Count == 1 && got[0].Name == "UpdateMoney" && dec.EncryptedSkipped == enc0 + 1,
            $"{Show(got)}, skipped {dec.EncryptedSkipped - enc0}");

        // --- truncated and garbage input ---
        var whole = Dg(PhotonWriter.Reliable(ev, 10));
        bool threw = false; int partial = 0;
        try
        {
            // Every proper prefix of the datagram, from 0 bytes to one short of the whole, must
            // decode to no packet.
            for (int n = 0; n < whole.Length; n++) partial += dec.Decode(whole.AsSpan(0, n), t0).Count;
            // Seed 7 makes the random junk the same on every run.
            var rnd = new Random(7);
            for (int i = 0; i < 500; i++)
            {
                // Random.Next(0, 80) gives lengths 0 to 79. These results are not counted; they
                // only must not throw.
                var junk = new byte[rnd.Next(0, 80)];
                rnd.NextBytes(junk);
                dec.Decode(junk, t0);
            }
            // A well-framed command whose message is cut short inside a value.
            var cut = ev[..^3];
            // The command framing is intact, but the message inside lacks its last 3 bytes, so
            // value reading runs out of data.
            partial += dec.Decode(Dg(PhotonWriter.Reliable(cut, 11)), t0).Count;
        }
        catch (Exception) { threw = true; }
        Check("truncated and garbage input: no exception, no packet", !threw && partial == 0, threw ? "threw" : $"{partial} packets");

        // --- compact Protocol18 numbers and other types ---
        var vals = new Dictionary<byte, object?>
        {
            [0] = 0, [1] = 255, [2] = -255, [3] = 65535, [4] = -65535, [5] = int.MinValue, [6] = 0L, [7] = 200L, [8] = -60_000L,
            [9] = long.MaxValue, [10] = (short)-3, [11] = (byte)0, [12] = 2.5, [13] = true, [14] = false,
            [15] = new bool[] { true, false, true, true, false, false, false, false, true },
            [16] = new Dictionary<object, object?> { ["k"] = 1 }, [17] = new float[] { 1.5f, -2f }, [18] = new object?[] { 1L, "x", null },
        };
        // The values sit at boundaries such as 255, 65535, int.MinValue and long.MaxValue, and
        // include a 9-element bool[], a dictionary and a mixed object array with a null.
        got = dec.Decode(Dg(PhotonWriter.Reliable(PhotonWriter.Event((int)EventCodes.HealthUpdate, vals), 12)), t0);
        var pv = got.FirstOrDefault()?.Parameters;
        // Flattens nested collections recursively so that arrays and dictionaries compare by
        // content. Strings are excluded because they enumerate as chars.
        static string Text(object? v) => v is System.Collections.IEnumerable e and not string
            ? "[" + string.Join(";", e.Cast<object?>().Select(Text)) + "]" : $"{v}";
        // Each key must come back with the same runtime type and the same text. For example, int
        // 255 has to stay an int, not a byte or a long.
        bool same = pv != null && vals.All(kv => pv.TryGetValue(kv.Key, out var v) && v?.GetType() == kv.Value?.GetType() && Text(v) == Text(kv.Value));
        Check("Protocol18 values round-trip with their CLR types", same, pv == null ? "no packet" : "");

        // --- names: override, alias, unknown; the sink copies what it is given ---
        var names = new Dictionary<string, string> { ["EVENT:999"] = "X", ["OP:77"] = "Renamed" };
        var aliases = new Dictionary<string, int> { ["EVENT:30"] = (int)EventCodes.NewCharacter };
        dec.SetNames(names);
        dec.SetAliases(aliases);
        // Names are changed after SetNames and aliases cleared after SetAliases. The checks below
        // still expect the old entries, so the decoder must hold its own copies.
        names["EVENT:999"] = "Changed";
        aliases.Clear();
        got = dec.Decode(Dg(PhotonWriter.Reliable(PhotonWriter.Event(999, new Dictionary<byte, object?>()), 13),
                            PhotonWriter.Reliable(PhotonWriter.Event(30, new Dictionary<byte, object?>()), 14),
                            PhotonWriter.Reliable(PhotonWriter.Response(77, new Dictionary<byte, object?>()), 15),
                            PhotonWriter.Reliable(PhotonWriter.Event(998, new Dictionary<byte, object?>()), 16)), t0);
        Check("name override EVENT:999 -> X", got.Count == 4 && got[0].Name == "X" && got[0].Code == 999, Show(got));
        // An alias changes only the name; the packet keeps wire code 30.
        Check("alias EVENT:30 -> NewCharacter (wire code kept)", got.Count == 4 && got[1].Name == "NewCharacter" && got[1].Code == 30, Show(got));
        // An OP: entry also names a response with that code, not only a request.
        Check("OP override names a response", got.Count == 4 && got[2] is { Kind: "RESPONSE", Name: "Renamed" }, Show(got));
        // A code with no entry gets an empty string, not null.
        Check("unknown code -> empty name", got.Count == 4 && got[3].Name == "", Show(got));

        // --- the four conversions ---
        Check("ObjectToLong", 7.ObjectToLong() == 7 && ((short)-2).ObjectToLong() == -2 && ((byte)200).ObjectToLong() == 200
            && 5_000_000_000L.ObjectToLong() == 5_000_000_000L && "7".ObjectToLong() == null && ((object?)null).ObjectToLong() == null);
        Check("ObjectToBool", true.ObjectToBool() && ((byte)1).ObjectToBool() && !0.ObjectToBool() && !"true".ObjectToBool() && !((object?)null).ObjectToBool());
        // Out-of-range values such as 300 and -1L give 0 rather than wrapping.
        Check("ObjectToByte", 7.ObjectToByte() == 7 && ((short)255).ObjectToByte() == 255 && 300.ObjectToByte() == 0 && (-1L).ObjectToByte() == 0 && "x".ObjectToByte() == 0);
        // A List<byte> also converts; 15 bytes or a GUID string give null.
        Check("ObjectToGuid", guid.ToByteArray().ObjectToGuid() == guid && new List<byte>(guid.ToByteArray()).ObjectToGuid() == guid
            && new byte[15].ObjectToGuid() == null && guid.ToString().ObjectToGuid() == null && ((object?)null).ObjectToGuid() == null);

        Console.WriteLine(pass ? "wire-check: ALL PASS" : "wire-check: FAILED");
        return pass ? 0 : 1;
    }
}
