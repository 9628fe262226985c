/*
 * Finds the installed game client by looking for global-metadata.dat. It searches either the
 * single path given, or each Albion* folder under a per-OS list of install roots, and the first
 * hit wins. For a direct metadata file, the game folder is the nearest ancestor holding
 * version.txt. The version is that file's first line, trimmed. Any exception during the search
 * counts as not found.
 */
namespace VeldeRo.App.Services;

/// <summary>An installed game client: its folder, version (when the folder states one) and metadata file.</summary>
public sealed record GameClientInfo(string? Version, string GameDir, string MetadataPath);

/// <summary>Finds the installed game client: the path from Settings, else the usual install places.</summary>
public static class AlbionClientLocator
{
    const string MetadataFile = "global-metadata.dat";

    /// <summary><paramref name="overridePath"/> may be the game folder or the metadata file itself; when set, only it is tried.</summary>
    public static GameClientInfo? Locate(string? overridePath = null)
    {
        try
        {
            // An override that fails returns null; the install roots are not tried after it.
            if (!string.IsNullOrWhiteSpace(overridePath)) return Probe(overridePath.Trim());
            foreach (var root in InstallRoots())
            {
                if (!Directory.Exists(root)) continue;
                // Only subfolders whose names start with Albion are probed, in root order.
                foreach (var dir in Directory.EnumerateDirectories(root, "Albion*"))
                    if (Probe(dir) is { } found) return found;
            }
        }
        catch { /* unreadable places count as not found */ }
        return null;
    }

    static GameClientInfo? Probe(string path)
    {
        // The file name must equal global-metadata.dat exactly, by ordinal comparison.
        if (File.Exists(path) && Path.GetFileName(path) == MetadataFile)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            // Walks upward to the first folder holding version.txt, falling back to the metadata
            // file's own folder.
            var game = FindUp(dir, "version.txt") ?? dir;
            return new(ReadVersion(game), game, Path.GetFullPath(path));
        }
        if (!Directory.Exists(path)) return null;
        // Searches up to 5 levels deep, skipping folders it cannot read, and takes the first match
        // the file system returns.
        var meta = Directory.EnumerateFiles(path, MetadataFile, new EnumerationOptions
            { RecurseSubdirectories = true, MaxRecursionDepth = 5, IgnoreInaccessible = true }).FirstOrDefault();
        return meta is null ? null : new(ReadVersion(path), Path.GetFullPath(path), Path.GetFullPath(meta));
    }

    static string? FindUp(string dir, string file)
    {
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, file))) return d.FullName;
        return null;
    }

    static string? ReadVersion(string gameDir)
    {
        var f = Path.Combine(gameDir, "version.txt");
        // Returns null when the file is missing, its first line is blank, or reading fails.
        try { return File.Exists(f) ? File.ReadLines(f).FirstOrDefault()?.Trim() is { Length: > 0 } v ? v : null : null; }
        catch { return null; }
    }

    /// <summary>
    /// Order matters because Locate stops at the first hit. On Windows, each Program Files folder
    /// yields its Steam library before itself.
    /// </summary>
    static IEnumerable<string> InstallRoots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                yield return Path.Combine(pf, "Steam", "steamapps", "common");
                yield return pf;
            }
            yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(home, "Library", "Application Support", "Steam", "steamapps", "common");
            yield return "/Applications";
            yield return Path.Combine(home, "Applications");
        }
        else
        {
            yield return Path.Combine(home, ".local", "share", "Steam", "steamapps", "common");
            yield return Path.Combine(home, ".steam", "steam", "steamapps", "common");
            yield return Path.Combine(home, ".local", "share");
            yield return Path.Combine(home, "Games");
            yield return home;
        }
    }
}
