/*
 * Starts the VeldeRo.App.dll found in the test output folder under dotnet, with the given switches
 * and a chosen HOME. It returns the exit code together with standard output followed by standard
 * error.
 */
using System.Diagnostics;

namespace VeldeRo.App.Tests;

// Runs the built program with a self-check switch, HOME pointed at a temporary folder.
static class CheckRunner
{
    public static (int Exit, string Output) Run(params string[] args) =>
        RunIn(Directory.CreateTempSubdirectory("veldero-home-").FullName, args);

    public static (int Exit, string Output) RunIn(string home, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VeldeRo.App.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        // Standard error is drained in the background while standard output is read, so a full
        // pipe on either stream cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // After three minutes the process and its children are killed.
        if (!p.WaitForExit(180_000)) p.Kill(true);
        return (p.ExitCode, output + err.Result);
    }
}
