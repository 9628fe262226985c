/*
 * Helpers for the bank check. Check prints a PASS or FAIL line and ANDs the result into the shared
 * state's pass flag, so one failure keeps the whole run failed. The packet builders wrap a
 * key-indexed payload in a CapturedPacket stamped with the current UTC time. AssetOverviewPayload
 * builds a three-entry sample response.
 */
using System.Linq;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

partial class Program
{
    private static void Check(string name, bool ok, string detail, ref BankCheckState b) { System.Console.WriteLine($"bank-check: {name} {(ok ? "PASS" : "FAIL")}{(detail.Length > 0 ? " - " + detail : "")}"); b.pass &= ok; }
    static CapturedPacket AssetOverviewResponse(System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "RESPONSE", 0x00, "AssetOverview", p);
    static System.Collections.Generic.Dictionary<byte, object?> AssetOverviewPayload(ref BankCheckState pl)
    {
        // Keys 2 to 5 hold three-element arrays and keys 6 and 8 three strings, so index i across
        // them describes one entry; key 0 carries the state's capture time as UTC ticks.
        return new System.Collections.Generic.Dictionary<byte, object?> { { 0, pl.capturedAt.UtcTicks },
            { 2, new long[] { 3007, 3003, 3005 } }, { 3, new long[] { 1L, 3, 4 } },
            { 4, new long[] { 1234L, 56, 7 } },
            { 5, new long[] { 4567890000L, 120000000, 5000000 } },
            { 6, new[] { "", "Alt Char", "" } },
            { 8, new[] { "", "3003", "BLACKBANK-3005" } } };
    }
    static CapturedPacket EventNow(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "EVENT", 0x00, name, p);
    static CapturedPacket Other(string name, System.Collections.Generic.Dictionary<byte, object?> p) => new(System.DateTime.UtcNow, "RESPONSE", 0x00, name, p);
    /// <summary>
    /// Matching is exact string equality on Location, and the result is null when no group in the
    /// view model matches.
    /// </summary>
    static BankLocationGroup? LocationGroup(string location, ref BankCheckState b) => b.viewModel.Locations.FirstOrDefault(g => g.Location == location);
}
