using VeldeRo.App.Services;

namespace VeldeRo.App;

internal partial class Program
{
    // --combat-check : drives the REAL CombatTracker with a fixed clock (attribution, scopes,
    //                  fight boundary, shares, saved fights, diff). Offline; writes nothing.
    private static int CombatCheck()
    {
        var pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"combat-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        Check("not written yet", false);
        Console.WriteLine(pass ? "combat-check: ALL PASS" : "combat-check: FAILED");
        return pass ? 0 : 1;
    }
}
