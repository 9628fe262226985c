using System.Text.Json;

namespace VeldeRo.App.Services;

/// <summary>
/// Sends the tracked captured islands to the user's own ("self") island at /islands/{id}/sync,
/// ten seconds after the last feed change, only while Enabled (FeedIslandTimers) and linked.
/// POST /islands/self gives the own island's id, creating the island when absent.
/// </summary>
public sealed class IslandSync
{
    readonly IslandTimersFeed _feed;
    readonly ApiClient _api;
    readonly Timer _debounce;
    string? _selfId;

    public bool Enabled { get; set; }
    public string? Region { get; set; }
    public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>The last outcome: null before the first push, "" when it went through, else the client's error.</summary>
    public string? LastError { get; private set; }
    public event Action? Pushed;
    /// <summary>Raised once POST /islands/self has given the own island's id, so the island list can refresh.</summary>
    public event Action? SelfCreated;

    public IslandSync(IslandTimersFeed feed, ApiClient api)
    {
        _feed = feed;
        _api = api;
        _debounce = new Timer(_ => _ = PushAsync());
        feed.Changed += () => { if (Linked) _debounce.Change(Delay, Timeout.InfiniteTimeSpan); };
    }

    bool Linked => Enabled && (_api.Tokens is not null || !string.IsNullOrEmpty(_api.DeviceKey));

    public async Task<bool> PushAsync(CancellationToken ct = default)
    {
        if (!Linked) return false;
        if (_selfId is null)
        {
            var made = await _api.CreateSelfIslandAsync(Region, ct).ConfigureAwait(false);
            if (!made.Ok) return Fail(made.Error);
            _selfId = made.Value.ValueKind == JsonValueKind.Object && made.Value.TryGetProperty("id", out var id) ? id.GetString() : null;
            if (_selfId is null) return Fail("server returned no island id");
            SelfCreated?.Invoke();
        }
        var body = new IslandBulkSyncBody(Region, _feed.Islands.Where(s => s.Tracked).Select(s => new IslandSyncItem(
            s.InstanceGuid, s.DisplayName, s.Owner.Length > 0 ? s.Owner : null, s.Biome.Length > 0 ? s.Biome : null, s.IsGuild,
            s.PlotCount, s.NextReadyUtc, s.ReadyCount, s.GrowingCount, s.LastVisitedUtc)).ToList());
        var res = await _api.SyncIslandsAsync(_selfId, body, ct).ConfigureAwait(false);
        if (!res.Ok)
        {
            if (res.Status == 404) _selfId = null;
            return Fail(res.Error);
        }
        LastError = "";
        Pushed?.Invoke();
        return true;
    }

    bool Fail(string? error)
    {
        LastError = error ?? "failed";
        Pushed?.Invoke();
        return false;
    }
}
