using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace VeldeRo.App.Services;

// Permanent on-disk cache for Albion item icons under AppPaths.IconCache,
// one {UniqueName}.png per icon.
//
// Icons never change, so the first time one is shown we fetch it from the
// render service and keep the file forever; every later appearance anywhere
// in the app loads from disk with no further service calls.
//
// Usage is gated behind IconCache.Enabled (default off): the app stays
// local-only unless the user explicitly opts in. When disabled, GetAsync
// returns null and the UI falls back to its placeholder.
public static class IconCache
{
    // Icons are fetched from /v1/{kind}/{uniqueName}.png on the render service.
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly ConcurrentDictionary<string, Bitmap> Mem =
        new(StringComparer.Ordinal);

    // Tiny negative cache so a legitimately-missing/failed icon doesn't
    // re-fetch on every request.
    private static readonly ConcurrentDictionary<string, DateTime> MissUntil =
        new(StringComparer.Ordinal);
    private static readonly TimeSpan MissCooldown = TimeSpan.FromSeconds(45);

    public static bool Enabled { get; set; } = false;

    public static string CacheFileName(string uniqueName)
    {
        // Every character outside ASCII letters, digits, '-' and '_' becomes '_', so "T4_BAG@1"
        // maps to "T4_BAG_1.png". Distinct names can share a file this way.
        var sb = new System.Text.StringBuilder(uniqueName.Length + 4);
        foreach (char c in uniqueName)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        sb.Append(".png");
        return sb.ToString();
    }

    // Item icon. Returns null when disabled or unavailable.
    public static Task<Bitmap?> GetAsync(string uniqueName) => Get(uniqueName, "item");

    // Spell icon — /spell/{UniqueName}.png, same disk+memory cache. Spells live
    // in a "spells" subfolder so the two namespaces can never collide even if
    // a name overlapped; `kind` is the render segment in both the URL and the
    // memory key.
    public static Task<Bitmap?> GetSpellAsync(string uniqueName) => Get(uniqueName, "spell");

    private static Task<Bitmap?> Get(string uniqueName, string kind)
    {
        if (!Enabled || string.IsNullOrEmpty(uniqueName))
            return Task.FromResult<Bitmap?>(null);

        // The kind prefix keeps an item and a spell with the same name apart in Mem and MissUntil.
        string key = kind + ":" + uniqueName;
        if (Mem.TryGetValue(key, out var bmp)) return Task.FromResult<Bitmap?>(bmp);
        // An expired entry is left in place; the next failure overwrites it, so nothing needs
        // removing.
        if (MissUntil.TryGetValue(key, out var until) && DateTime.UtcNow < until)
            return Task.FromResult<Bitmap?>(null);

        // Disk and network work runs off the caller's thread. Two callers missing at once can both
        // fetch; the last write to Mem wins.
        return Task.Run(() => Fetch(uniqueName, kind, key));
    }

    private static Bitmap? Fetch(string uniqueName, string kind, string key)
    {
        // Re-check inside the task in case another caller just finished it.
        if (Mem.TryGetValue(key, out var mem)) return mem;

        string dir = kind == "spell" ? Path.Combine(AppPaths.IconCache, "spells") : AppPaths.IconCache;
        string path = Path.Combine(dir, CacheFileName(uniqueName));
        try
        {
            if (File.Exists(path))
            {
                var fromDisk = Load(path);
                // A file that exists but fails to decode is not trusted; the code falls through
                // and downloads it again, overwriting the file.
                if (fromDisk != null) { Mem[key] = fromDisk; return fromDisk; }
            }

            byte[] bytes = Http.GetByteArrayAsync(
                $"https://render.albiononline.com/v1/{kind}/{uniqueName}.png").GetAwaiter().GetResult();
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, bytes);

            var fresh = Load(path);
            if (fresh != null) { Mem[key] = fresh; return fresh; }

            // A download that succeeds but does not decode is treated like a network failure and
            // held off for MissCooldown.
            MissUntil[key] = DateTime.UtcNow + MissCooldown;
            return null;
        }
        catch
        {
            // Any exception, including the 10-second timeout or a write error, starts the
            // 45-second cooldown rather than reaching the caller.
            MissUntil[key] = DateTime.UtcNow + MissCooldown;
            return null;
        }
    }

    private static Bitmap? Load(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return new Bitmap(fs);
        }
        catch { return null; }
    }
}
