using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VeldeRo.App.Services;

/// <summary>
/// "Report a problem": the state summary and recent logs in one text file, scrubbed of keys, IP
/// addresses and player names, written to the Desktop. The settings file stays out: it holds the
/// raid group token, which the summary shows by name only.
/// </summary>
public static class DiagnosticBundle
{
    private static readonly Regex Keys = new(@"\b(apsk|aosk)_[A-Za-z0-9_\-]+", RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new(@"\b\d{1,3}(\.\d{1,3}){3}\b", RegexOptions.Compiled);
    private const int LogTailChars = 200_000;

    public static string Scrub(string text, IEnumerable<string> playerNames)
    {
        text = Keys.Replace(text, m => m.Groups[1].Value + "_[redacted]");
        text = Ipv4.Replace(text, "x.x.x.x");
        int n = 0;
        // Longest first, so "Ada Smith" goes before a lone "Ada".
        foreach (var name in playerNames.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderByDescending(s => s.Length))
        {
            n++;
            text = Regex.Replace(text, @"(?<!\w)" + Regex.Escape(name.Trim()) + @"(?!\w)", "IGN#" + n, RegexOptions.IgnoreCase);
        }
        return text;
    }

    /// <summary>Path of the written file, or null when it could not be written.</summary>
    public static string? Build(string stateSummary)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append("VeldeRo diagnostics ").Append(DateTime.UtcNow.ToString("u")).Append('\n');
            sb.Append("os: ").Append(Environment.OSVersion).Append('\n');
            sb.Append("\n== state ==\n").Append(stateSummary);
            if (Directory.Exists(AppPaths.Logs))
            {
                foreach (var f in Directory.GetFiles(AppPaths.Logs, "*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(2).Reverse())
                {
                    string log = ReadShared(f);
                    if (log.Length > LogTailChars) log = log[^LogTailChars..];
                    sb.Append("\n== ").Append(Path.GetFileName(f)).Append(" ==\n").Append(log);
                }
            }
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(dir)) dir = AppPaths.BaseDir;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"veldero-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, Scrub(sb.ToString(), KnownNames()));
            return path;
        }
        catch (Exception ex)
        {
            Log.Error("diagnostics: " + ex.Message);
            return null;
        }
    }

    private static string ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(fs).ReadToEnd();
    }

    // Names from the player log: every string "name" field of players.json.
    private static IEnumerable<string> KnownNames()
    {
        var names = new List<string>();
        try
        {
            if (!File.Exists(AppPaths.Players)) return names;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.Players));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return names;
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object)
                    foreach (var p in e.EnumerateObject())
                        if (p.NameEquals("Name") || p.NameEquals("name"))
                            if (p.Value.ValueKind == JsonValueKind.String) names.Add(p.Value.GetString()!);
        }
        catch { }
        return names;
    }
}
