/*
 * Drives RegionDetector with a five-second window and a millisecond counter in now, collecting its
 * log lines and RegionChanged events in two lists. The checks cover prefix mapping, commit timing,
 * the drop to Unknown while switching region, the restart when a new candidate appears, and how
 * private or unknown public sources are handled. Every detector that Make returns shares the same
 * lists, so each scenario resets now and the lists before it builds its own detector.
 */
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // Offline check of the server-region rules: prefixes, the debounce window, the fall back to
    // Unknown while switching, private sources and drift logging.
    private static int RegionCheck()
    {
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"region-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }

        // Milliseconds: the window commits at 5000 below but not at 4999.
        long now = 0;
        var logs = new List<string>();
        var changes = new List<string>();
        // Every detector adds to the same logs and changes lists, so callers clear them first.
        RegionDetector Make()
        {
            var d = new RegionDetector(TimeSpan.FromSeconds(5), logs.Add, () => now);
            d.RegionChanged += changes.Add;
            return d;
        }
        // Feeds one address twice, window apart, and returns what was committed.
        string Commit(string ip)
        {
            now = 0; changes.Clear();
            var d = Make();
            d.Observe(ip);
            now = 5000;
            d.Observe(ip);
            return d.Current;
        }

        // Each known prefix maps to its region once the second sighting lands a full window after
        // the first.
        Check("5.188.125.x is Americas", Commit("5.188.125.17") == "Americas");
        Check("85.234.70.x is Americas", Commit("85.234.70.200") == "Americas");
        Check("5.45.187.x is Asia", Commit("5.45.187.9") == "Asia");
        Check("193.169.238.x is Europe", Commit("193.169.238.44") == "Europe");

        now = 0; changes.Clear();
        var r = Make();
        r.Observe("193.169.238.1");
        Check("one sighting never commits", r.Current == RegionDetector.Unknown && changes.Count == 0, r.Current);
        now = 4999;
        r.Observe("193.169.238.1");
        Check("not before the window", r.Current == RegionDetector.Unknown && changes.Count == 0, r.Current);
        // Exactly 5000 ms after the first sighting is enough, so the window end counts as reached.
        now = 5000;
        r.Observe("193.169.238.1");
        Check("commits at the window", r.Current == "Europe" && changes.SequenceEqual(["Europe"]), string.Join(",", changes));
        now = 9000;
        // Another address in the same region raises no second RegionChanged.
        r.Observe("193.169.238.2");
        Check("RegionChanged once per change", changes.Count == 1, string.Join(",", changes));

        // Leaving: first foreign hit drops to Unknown, the new region commits a window later.
        now = 10_000;
        r.Observe("5.45.187.1");
        Check("switch drops to Unknown", r.Current == RegionDetector.Unknown && changes.SequenceEqual(["Europe", "Unknown"]), string.Join(",", changes));
        now = 15_000;
        r.Observe("5.45.187.1");
        Check("switch commits after the window", r.Current == "Asia" && changes.SequenceEqual(["Europe", "Unknown", "Asia"]), string.Join(",", changes));

        // A different candidate mid-debounce restarts the clock.
        now = 0; changes.Clear();
        var c = Make();
        c.Observe("5.45.187.1");
        now = 3000;
        c.Observe("193.169.238.1");
        now = 6000;
        c.Observe("193.169.238.1");
        // Only 3000 ms have passed since the Europe candidate appeared at 3000, so nothing
        // commits; at 8000 the full window is reached.
        Check("new candidate restarts the clock", c.Current == RegionDetector.Unknown, c.Current);
        now = 8000;
        c.Observe("193.169.238.1");
        Check("new candidate commits a window after its first hit", c.Current == "Europe", c.Current);

        // Private sources are ignored entirely; 172.32.x is public.
        now = 0; changes.Clear(); logs.Clear();
        var p = Make();
        // Loopback, private, link-local, IPv6 loopback, empty and null inputs must all be skipped
        // without any log line.
        foreach (var ip in new[] { "10.0.0.1", "127.0.0.1", "169.254.3.3", "192.168.1.50", "::1", "172.16.0.1", "172.31.255.1", "", null! })
            p.Observe(ip);
        Check("private and empty sources ignored", p.Current == RegionDetector.Unknown && p.LastUnknownSource == null && logs.Count == 0,
            p.LastUnknownSource ?? "");
        // The first address past the private 172 block is public; since it is unknown, it is
        // stored as LastUnknownSource and logged.
        p.Observe("172.32.0.1");
        Check("172.32.x counts as public", p.LastUnknownSource == "172.32.0.1" && logs.Count == 1, p.LastUnknownSource ?? "");
        p.Observe("172.32.0.1");
        // Repeating an address adds no log line, while a new unknown address adds the second.
        p.Observe("8.8.4.4");
        Check("drift logged once per address", logs.Count == 2 && p.LastUnknownSource == "8.8.4.4", logs.Count.ToString());
        Check("unknown public source changes no region", p.Current == RegionDetector.Unknown && changes.Count == 0);

        Console.WriteLine(pass ? "region-check: ALL PASS" : "region-check: FAILED");
        return pass ? 0 : 1;
    }
}
