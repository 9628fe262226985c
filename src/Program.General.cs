/*
 * Startup helpers for the app. ScanCheck locates the game client, runs a protocol scan and prints
 * the result to the console, returning early if the client is not found or the scan fails.
 * BuildAvaloniaApp configures the desktop UI. FreePort and ReadSseData are small loopback-socket
 * and server-sent-events utilities.
 */
using Avalonia;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using VeldeRo.App.Services;
using System.Text.Json;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

partial class Program
{
    // Headless verifier for the client-file locator: prints the game the app
    // would detect, and the scanned-protocol diff against the shipped protocol.
    static void ScanCheck()
    {
        var client = AlbionClientLocator.Locate();
        if (client == null)
        {
            Console.WriteLine("scan-check: Albion client not found.");
            return;
        }

        Console.WriteLine($"scan-check: client v{client.Version ?? "?"} at {client.GameDir}");
        Console.WriteLine($"scan-check: metadata {client.MetadataPath}");

        var result = new ProtocolScanService().Scan();
        if (!result.Ok)
        {
            Console.WriteLine($"scan-check: scan failed - {result.Error}");
            return;
        }
        Console.WriteLine($"scan-check: fingerprint {result.Fingerprint}" +
                          (result.LowConfidence ? " (LOW CONFIDENCE)" : ""));
        Console.WriteLine($"scan-check: {result.AddedCount} added, {result.RemovedCount} removed, " +
                          $"{result.ShiftedCount} shifted ({result.Changes.Count} changes total)");
        // Only the first 20 changes are listed, and a null app or client code prints as "-"; a
        // count of the remainder follows.
        foreach (var c in result.Changes.Take(20))
            Console.WriteLine($"  {c.Type,-7} {c.Enum,-14} {c.Name} {c.AppCode?.ToString() ?? "-"} -> {c.ClientCode?.ToString() ?? "-"}");
        if (result.Changes.Count > 20)
            Console.WriteLine($"  ... and {result.Changes.Count - 20} more");
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // UsePlatformDetect selects the windowing backend for the current OS, and LogToTrace sends
        // Avalonia's log output to trace listeners.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }

    // Asks the OS for a free loopback port.
    internal static int FreePort()
    {
        // Port 0 tells the OS to choose a free port; the chosen number is read from the bound
        // endpoint, and the listener is stopped so the caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Returns the payload of the next server-sent-events "data:" line, or null at end of stream.
    internal static async Task<string?> ReadSseData(StreamReader reader, CancellationToken ct)
    {
        string? line;
        // Lines that do not start with "data:" are skipped; for the line data: {"x":1} the method
        // drops the five-character prefix, trims, and returns {"x":1}.
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            if (line.StartsWith("data:"))
                return line.Substring(5).Trim();
        }
        // The stream ended before any data line was found.
        return null;
    }
}
