/*
 * Helpers for the island-timers check. Check prints a PASS or FAIL line and ANDs each result into
 * the shared state's pass flag. The packet builders stamp a payload with the current UTC time,
 * using code 0x49 for requests and responses and 0 for events. The remaining helpers look up plots
 * and islands in the state's feed by fixed instance guids.
 */
using System.Linq;
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    private static void Check(string name, bool ok, string detail, ref IslandTimersCheckState a) { System.Console.WriteLine($"island-timers-check: {name} {(ok ? "PASS" : "FAIL")}{(detail.Length > 0 ? " - " + detail : "")}"); a.pass &= ok; }
    static CapturedPacket EventPacket(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "EVENT", 0, name, p);
    static CapturedPacket RequestPacket(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "REQUEST", 0x49, name, p);
    static CapturedPacket ResponsePacket(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "RESPONSE", 0x49, name, p);
    /// <summary>
    /// Returns null when no plot under that instance guid has the given object id.
    /// </summary>
    static IslandTimer? Island1Obj(long id, ref IslandTimersCheckState a) => a.feed.PlotsFor("isl1-check-guid").FirstOrDefault(t => t.ObjectId == id);

    /// <summary>
    /// First throws if the feed holds no island with this guid; a null owner is returned as an
    /// empty string.
    /// </summary>
    static string OwnerOf(ref IslandTimersCheckState a) { var s = a.feed.Islands.First(x => x.InstanceGuid == "isl8-check-guid"); return s.Owner ?? ""; }
    private static IslandTimer? FocusPosObj(long id, ref IslandTimersCheckState a) => a.feed.PlotsFor("isl-focuspos-guid").FirstOrDefault(t => t.ObjectId == id);
}
