/*
 * Prints a diag-check PASS or FAIL line and clears the shared pass flag on any failure.
 */
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    private static void Check(string name, bool ok, string detail, ref DiagCheckState d) { System.Console.WriteLine($"diag-check: {name} {(ok ? "PASS" : "FAIL")}{(detail.Length > 0 ? " - " + detail : "")}"); d.pass &= ok; }
}
