/*
 * Main is the program entry point. It first runs Velopack, then looks for a diagnostic flag in the
 * command line. A matching flag runs its check method, stores the result as the process exit code,
 * and returns without starting the UI. With no such flag, Main sets up logging and global
 * exception handlers, then starts the Avalonia desktop app.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using VeldeRo.App.Views;
using Velopack;

namespace VeldeRo.App;

internal partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run before any UI is created.
        VelopackApp.Build().Run();
        // Flags are tested in this fixed order, so when several are passed, only the first match
        // runs.
        if (args.Contains("--scan-check"))
        {
            // This branch, unlike the others, does not assign Environment.ExitCode itself.
            ScanCheck();
            return;
        }
        if (args.Contains("--wire-check"))
        {
            Environment.ExitCode = WireCheck();
            return;
        }
        if (args.Contains("--region-check"))
        {
            Environment.ExitCode = RegionCheck();
            return;
        }
        // IndexOf returns the flag's position, or -1 if it is absent, so the next argument can be
        // read as its value.
        int oauthArg = Array.IndexOf(args, "--oauth-check");
        if (oauthArg >= 0)
        {
            // Example: args ["--oauth-check"] gives index 0 and length 1, which is less than 2, so
            // usage is printed and exit code 1 is set.
            if (args.Length < oauthArg + 2)
            {
                Console.WriteLine("oauth-check: usage --oauth-check <baseUrl>");
                Environment.ExitCode = 1;
                return;
            }
            // The async check is blocked on synchronously because Main is void.
            Environment.ExitCode = OauthCheck(args[oauthArg + 1]).GetAwaiter().GetResult();
            return;
        }
        int apiArg = Array.IndexOf(args, "--api-check");
        if (apiArg >= 0)
        {
            // Two values must follow the flag, so a flag at index 0 needs at least three
            // arguments.
            if (args.Length < apiArg + 3)
            {
                Console.WriteLine("api-check: usage --api-check <baseUrl> <deviceKey>");
                Environment.ExitCode = 1;
                return;
            }
            Environment.ExitCode = ApiCheck(args[apiArg + 1], args[apiArg + 2]).GetAwaiter().GetResult();
            return;
        }
        if (args.Contains("--destiny-map-check"))
        {
            Environment.ExitCode = DestinyMapCheck();
            return;
        }
        if (args.Contains("--market-check"))
        {
            Environment.ExitCode = MarketCheck();
            return;
        }
        if (args.Contains("--pin-check"))
        {
            Environment.ExitCode = PinCheck();
            return;
        }
        if (args.Contains("--bank-check"))
        {
            Environment.ExitCode = BankCheck();
            return;
        }
        if (args.Contains("--islands-check"))
        {
            Environment.ExitCode = IslandsCheck();
            return;
        }
        if (args.Contains("--island-timers-check"))
        {
            Environment.ExitCode = IslandTimersCheck();
            return;
        }
        if (args.Contains("--recap-check"))
        {
            Environment.ExitCode = RecapCheck();
            return;
        }
        if (args.Contains("--combat-check"))
        {
            Environment.ExitCode = CombatCheck();
            return;
        }
        if (args.Contains("--raid-check"))
        {
            Environment.ExitCode = RaidCheck();
            return;
        }
        if (args.Contains("--maps-check"))
        {
            Environment.ExitCode = MapsCheck();
            return;
        }
        if (args.Contains("--players-check"))
        {
            Environment.ExitCode = PlayersCheck();
            return;
        }
        if (args.Contains("--overlay-check"))
        {
            Environment.ExitCode = OverlayCheck().GetAwaiter().GetResult();
            return;
        }
        if (args.Contains("--diag-check"))
        {
            Environment.ExitCode = DiagCheck();
            return;
        }
        // Logging and the handlers below are set up only on the UI path, so check modes skip them.
        Log.Init();
        Log.Info("companion starting on " + Environment.OSVersion);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal("unhandled exception: " + ((e.ExceptionObject as Exception)?.ToString() ?? "unknown"));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("unobserved task exception: " + e.Exception);
            // Marking the exception observed keeps it from being escalated by the runtime once it
            // has been logged.
            e.SetObserved();
        };
        // This call blocks until the desktop lifetime ends.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
