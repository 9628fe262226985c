/*
 * Prints market-check PASS or FAIL lines, clearing the shared pass flag on failure, and wraps
 * payloads as RESPONSE packets stamped with the current UTC time.
 */
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    private static void Check(string name, bool ok, string detail, ref MarketCheckState a) { System.Console.WriteLine($"market-check: {name} {(ok ? "PASS" : "FAIL")}{(detail.Length > 0 ? " - " + detail : "")}"); a.pass &= ok; }
    static CapturedPacket Packet(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "RESPONSE", 0x00, name, p);
}
