/*
 * Reports what live packet capture lacks on the current OS and, on Windows, finds and starts the
 * newest Npcap installer. CaptureRuntimeHint checks for the driver DLL on Windows; elsewhere it
 * tries to load libpcap and then checks for elevated rights. GetLatestNpcapInstallerUrlAsync reads
 * installer links off the Npcap site, and its URL can be passed to DownloadAndRunNpcapAsync. Both
 * async methods catch every exception and return null or false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VeldeRo.App.Services;

/// <summary>
/// What live capture needs on this platform; on Windows, fetching and launching the Npcap installer.
/// </summary>
public sealed partial class CaptureSetupService
{
    private const string NpcapSite = "https://npcap.com/";

    /// <summary>What is missing for capture on this platform; empty when nothing is.</summary>
    public static string CaptureRuntimeHint()
    {
        if (OperatingSystem.IsWindows())
            return File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll"))
                ? "" : "Capture needs the Npcap driver - press Install Npcap.";
        string[] libs = OperatingSystem.IsMacOS() ? ["libpcap.dylib", "libpcap.A.dylib"]
            : ["libpcap.so.0.8", "libpcap.so.1", "libpcap.so"];
        // Only whether some name loads matters; the loaded handle is not kept.
        var hasLib = libs.Any(l => NativeLibrary.TryLoad(l, out _));
        var os = OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        if (!hasLib)
            return OperatingSystem.IsMacOS() ? "Capture needs libpcap, which macOS ships; it could not be loaded."
                : "Capture needs libpcap: install it (Debian/Ubuntu: apt-get install libpcap0.8), then restart the app.";
        // Reached only after libpcap loaded, so an empty result means both the library and the
        // rights are present.
        return Environment.IsPrivilegedProcess ? ""
            : $"On {os} capture needs root (or cap_net_raw,cap_net_admin on the dotnet host) to open the network devices.";
    }

    /// <summary>The newest installer's URL from npcap.com, or null.</summary>
    public async Task<string?> GetLatestNpcapInstallerUrlAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var html = await http.GetStringAsync(NpcapSite);
            // Versions compare numerically, so "1.79" ranks above "1.8", unlike a string sort. A
            // capture that does not parse ranks as 0.0.
            var best = InstallerRx().Matches(html)
                .Select(m => m.Groups[1].Value)
                .OrderByDescending(v => Version.TryParse(v, out var ver) ? ver : new Version())
                .FirstOrDefault();
            // Rebuilt from the captured version under the site's dist path, so relative and
            // absolute links on the page give the same URL.
            return best is null ? null : $"{NpcapSite}dist/npcap-{best}.exe";
        }
        catch { return null; }
    }

    /// <summary>Downloads the installer to a temp file and starts it; false on any failure.</summary>
    public async Task<bool> DownloadAndRunNpcapAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var bytes = await http.GetByteArrayAsync(url);
            // The temp file takes the last segment of the URL path, for example npcap-1.79.exe.
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            await File.WriteAllBytesAsync(path, bytes);
            // True only means a process was started, not that installation succeeded.
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Group 1 captures a dotted version of at least two numeric parts.
    /// </summary>
    [GeneratedRegex(@"dist/npcap-(\d+(?:\.\d+)+)\.exe")]
    private static partial Regex InstallerRx();
}
