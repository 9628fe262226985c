using Velopack;

namespace VeldeRo.App.Services;

public sealed record UpdateCheckResult(string? NewVersion, string? Error);

/// <summary>
/// Velopack updates from the release feed on the configured server. Never throws: a build that
/// Velopack did not install, or any failure, comes back as Error.
/// </summary>
public sealed class UpdateService
{
    public const string NotInstalled = "not an installed build - updates apply only to the installed app";

    private readonly Func<string> _serverUrl;
    private UpdateManager? _mgr;
    private UpdateInfo? _pending;

    public UpdateService(Func<string> serverUrl) => _serverUrl = serverUrl;

    public string FeedUrl => _serverUrl().TrimEnd('/') + "/updates";

    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            if (!mgr.IsInstalled) return new(null, NotInstalled);
            var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null) return new(null, null);
            await mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
            (_mgr, _pending) = (mgr, info);
            return new(info.TargetFullRelease.Version.ToString(), null);
        }
        catch (Exception ex)
        {
            Log.Error("update check: " + ex.Message);
            return new(null, ex.Message);
        }
    }

    /// <summary>Restarts into the downloaded update; returns only if that did not happen.</summary>
    public Task ApplyUpdateAsync(UpdateInfo? info)
    {
        try
        {
            var target = info ?? _pending;
            if (_mgr != null && target != null) _mgr.ApplyUpdatesAndRestart(target);
        }
        catch (Exception ex) { Log.Error("update apply: " + ex.Message); }
        return Task.CompletedTask;
    }
}
