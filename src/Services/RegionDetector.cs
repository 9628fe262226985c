namespace VeldeRo.App.Services;

/// <summary>
/// Maps the game's server source IP to the active server region (Americas / Europe / Asia).
/// A wrong region looks up the wrong market, so the region is surfaced as a status of its own,
/// separate from encryption state.
/// </summary>
public sealed class RegionDetector
{
    public const string Unknown = "Unknown";

    /// <summary>
    /// prefix → region. A prefix match on the literal dotted string.
    /// </summary>
    private static readonly (string Region, string[] Prefixes)[] Table =
    {
        ("Americas", new[] { "5.188.125", "85.234.70" }),
        ("Asia",     new[] { "5.45.187" }),
        ("Europe",   new[] { "193.169.238" }),
    };

    private readonly object _gate = new();
    private string _current = Unknown;
    private readonly long _stabilityWindowMs;
    private readonly Func<long> _nowMs;
    private readonly Action<string>? _log;

    // Pending change, not yet committed.
    private string? _candidate;
    private long _candidateSinceMs;

    // Public sources whose IP matches no prefix — the drift signal. Logged
    // once per distinct source rather than on every packet.
    private string? _lastUnknownSource;
    private readonly HashSet<string> _driftLogged = new();

    /// <summary>Fires on a debounced change of the *current* region only. Not every match.</summary>
    public event Action<string>? RegionChanged;

    public string Current { get { lock (_gate) return _current; } }

    /// <summary>Last source IP seen that matched no known region — drift an operator should answer.</summary>
    public string? LastUnknownSource { get { lock (_gate) return _lastUnknownSource; } }

    public RegionDetector(Action<string>? log = null) : this(TimeSpan.FromSeconds(5), log) { }

    internal RegionDetector(TimeSpan stabilityWindow, Action<string>? log = null, Func<long>? nowMs = null)
    {
        _stabilityWindowMs = (long)stabilityWindow.TotalMilliseconds;
        _log = log;
        // TickCount64 is monotonic, so wall-clock changes don't shorten or stretch the debounce.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    public void Observe(string sourceIp)
    {
        if (string.IsNullOrEmpty(sourceIp)) return;

        var matched = Match(sourceIp);
        string? changedTo = null;

        lock (_gate)
        {
            if (matched is null)
            {
                // Home LAN, loopback or link-local — ignore it, don't disturb the server region.
                // An unrecognized *public* source may mean the server moved to an unknown range,
                // so that one is surfaced: first as an unknown, second as logged drift.
                if (!IsPrivate(sourceIp))
                {
                    _lastUnknownSource = sourceIp;
                    // HashSet.Add returns false on a repeat, so each distinct source is logged
                    // once for the life of the detector.
                    if (_driftLogged.Add(sourceIp))
                        _log?.Invoke($"region: unrecognized server IP {sourceIp} (no known prefix; SBI may have re-IP'd)");
                }
                return;
            }

            // Seeing the current region again cancels any pending switch.
            if (matched == _current) { _candidate = null; return; }

            // A new region, or a change of mind mid-debounce, restarts the clock.
            if (matched != _candidate)
            {
                _candidate = matched;
                _candidateSinceMs = _nowMs();
                // While a new candidate is being confirmed the committed region is disputable,
                // so the current region falls back to Unknown until the switch commits.
                if (_current != Unknown)
                {
                    _current = Unknown;
                    changedTo = Unknown;
                }
            }
            else if (_nowMs() - _candidateSinceMs >= _stabilityWindowMs)
            {
                _current = matched;
                _candidate = null;
                changedTo = matched;
            }
        }

        // The event is raised outside the lock so a handler cannot deadlock by reading Current.
        if (changedTo is not null) RegionChanged?.Invoke(changedTo);
    }

    private static string? Match(string ip)
    {
        foreach (var (region, prefixes) in Table)
            foreach (var p in prefixes)
                if (ip.StartsWith(p, StringComparison.Ordinal)) return region;
        return null;
    }

    private static bool IsPrivate(string ip) =>
        ip.StartsWith("10.", StringComparison.Ordinal)
        || ip.StartsWith("127.", StringComparison.Ordinal)
        || ip.StartsWith("169.254.", StringComparison.Ordinal)
        || ip.StartsWith("192.168.", StringComparison.Ordinal)
        || ip == "::1"
        || IsPrivate172(ip);

    // Only 172.16.0.0/12 is private; 172.x elsewhere is public.
    private static bool IsPrivate172(string ip)
    {
        if (!ip.StartsWith("172.", StringComparison.Ordinal)) return false;
        var dot = ip.IndexOf('.', 4);
        if (dot < 0) return false;
        return int.TryParse(ip.AsSpan(4, dot - 4), out var second) && second is >= 16 and <= 31;
    }
}
