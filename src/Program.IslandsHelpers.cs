/*
 * Builds packets and payloads for the islands check. Some event and response builders take an
 * explicit UTC time and others use the current time. Money payloads hold balances scaled by 10^4,
 * and Sighting builds entity-registry character sightings. Check prints a PASS or FAIL line and
 * clears the shared pass flag on failure.
 */
using VeldeRo.App.Services;
using VeldeRo.PhotonWire;

namespace VeldeRo.App;

partial class Program
{
    private static void Check(string name, bool ok, string detail, ref IslandsCheckState a)
    { System.Console.WriteLine($"islands-check: {name} {(ok ? "PASS" : "FAIL")}{(detail.Length > 0 ? " - " + detail : "")}"); a.pass &= ok; }
    static CapturedPacket IslandsEv(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "EVENT", 0, name, p);
    /// <summary>
    /// The balance is multiplied by 10^4 under key 1, so 25 becomes 250000; the dictionary has the
    /// same shape as AddSilverMsg's.
    /// </summary>
    static System.Collections.Generic.Dictionary<byte, object?> UpdateMoneyMsg(long displayTotal) => new() { { 1, displayTotal * 10_000L } };
    /// <summary>A key-1 AddSilver push: key 1 = balance * 10^4.</summary>
    static System.Collections.Generic.Dictionary<byte, object?> AddSilverMsg(long displayTotal) =>
        new() { { 1, displayTotal * 10_000L } };
    /// <summary>A key-0 "silver message received" push: a two-element array whose
    /// second element is the balance * 10^4.</summary>
    static System.Collections.Generic.Dictionary<byte, object?> ReceivedArrayMsg(long displayTotal) =>
        new() { { 0, new[] { 0L, displayTotal * 10_000L } } };
    /// <summary>
    /// Might goes under key 1 and favor under key 4, each multiplied by 10^4, so MightFavorMsg(3,
    /// 7) gives {1: 30000, 4: 70000}.
    /// </summary>
    static System.Collections.Generic.Dictionary<byte, object?> MightFavorMsg(long might, long favor) =>
        new() { { 1, might * 10_000L }, { 4, favor * 10_000L } };
    static CapturedPacket Packet(string name, System.DateTime utc, System.Collections.Generic.Dictionary<byte, object?> p) => new(utc, "EVENT", 0x00, name, p);
    static CapturedPacket ResponseAt(string name, System.DateTime utc, System.Collections.Generic.Dictionary<byte, object?> p) => new(utc, "RESPONSE", 0x00, name, p);
    static CapturedPacket EvT(string name, System.DateTime utc, System.Collections.Generic.Dictionary<byte, object?> p) => new(utc, "EVENT", 0, name, p);
    /// <summary>
    /// Unlike the other builders here, which pass 0, this one uses the NewCharacter event code as
    /// the packet code.
    /// </summary>
    static CapturedPacket CharacterPacket(System.DateTime utc, System.Collections.Generic.Dictionary<byte, object?> p) => new(utc, "EVENT", (short)EventCodes.NewCharacter, "NewCharacter", p);
    static EntityRegistry.CharacterSighting Sighting(long id, string name, string? guild, System.DateTime utc) => new(id, name, guild, utc);
}
