using System.Collections.ObjectModel;
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VeldeRo.App.ViewModels;

/// <summary>
/// Settings tab: server URL, client path, detected server, capture feed
/// toggles, overlay options, raid groups, updates, diagnostics, unlink and
/// rescan.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly Action _onUnlink;
    private readonly Action _onRescan;
    private readonly Action _onOpenCaptureLog;
    private readonly Action<AppSettings> _onChanged;
    /// <summary>
    /// Set only at the end of the constructor. Persist and the overlay hooks check it, so nothing
    /// is saved or pushed to the overlay before every field holds its loaded value.
    /// </summary>
    private readonly bool _initialized;
    private readonly UpdateService _updates;
    private readonly OverlayServer _overlay;
    private readonly ClipboardService _clipboard;
    private readonly ToastService _toast;
    private readonly ApiClient _api;

    // App version shown in the Updates panel (read from the assembly, which
    // carries the release's InformationalVersion).
    public string AppVersion { get; } =
        (typeof(SettingsViewModel).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion
        ?.Split('+')[0] ?? "0.0.0";

    [ObservableProperty]
    private string _linkedAccount = "not linked";

    [ObservableProperty]
    private string _authMethod = "not linked";

    [ObservableProperty]
    private string _detectedServer = "not detected";

    [ObservableProperty] private string _serverUrl;
    [ObservableProperty] private string _clientPath;

    // Capture feeds.
    [ObservableProperty] private bool _feedDestiny;
    [ObservableProperty] private bool _feedMarket;
    [ObservableProperty] private bool _feedEvents;
    [ObservableProperty] private bool _feedIslandTimers;
    [ObservableProperty] private bool _feedBank;
    // Posting your own vault values to the server is a separate opt-in.
    [ObservableProperty] private bool _bankLeaderboardOptIn;
    [ObservableProperty] private bool _feedPlayerLog;
    [ObservableProperty] private bool _playerLogIgnoreOwn;

    // Raid-log merging: the selected raid group's token is persisted with
    // the other settings.
    [ObservableProperty] private bool _raidMergeEnabled;
    [ObservableProperty] private RaidGroupOption? _selectedRaidGroup;
    /// <summary>
    /// Held apart from SelectedRaidGroup so the saved token survives until the list is fetched.
    /// Persist always writes this field, not the selection.
    /// </summary>
    private string? _raidGroupToken;

    // Pin the server's TLS certificate.
    [ObservableProperty] private bool _certPinning;

    // Overlay / OBS tab (see Services/OverlayServer.cs).
    [ObservableProperty] private bool _overlayEnabled;
    [ObservableProperty] private string _overlayPort;

    // Overlay options. Numeric inputs are kept as strings (not int?) so the
    // TextBox never fights the binding mid-keystroke; they are applied on
    // change when in range.
    [ObservableProperty] private bool _dashboardAutohideZeros;
    [ObservableProperty] private string _meterRowCount;
    [ObservableProperty] private bool _meterShowHeal;
    [ObservableProperty] private string _maphideMode;      // auto | never | always
    [ObservableProperty] private string _maphideSafeList;  // one name per line
    [ObservableProperty] private string _maphideLabelTemplate;

    /// <summary>
    /// The only values the maphide mode picker offers.
    /// </summary>
    public string[] MaphideModes { get; } = new[] { "auto", "never", "always" };

    public ObservableCollection<RaidGroupOption> RaidGroups { get; } = new();

    /// <summary>
    /// Latest auto-update status (set by the startup check, a manual check
    /// or a restart attempt). The version itself is shown on its own line
    /// via AppVersion.
    /// </summary>
    [ObservableProperty] private string _updateStatus = "download and install new versions";
    [ObservableProperty] private bool _updatePending;

    public SettingsViewModel(AppSettings s, Action onUnlink, Action onRescan,
        Action<AppSettings> onChanged, OverlayServer overlay, ClipboardService clipboard,
        ToastService toast, ApiClient api, Action onOpenCaptureLog)
    {
        _onUnlink = onUnlink;
        _onRescan = onRescan;
        _onOpenCaptureLog = onOpenCaptureLog;
        _onChanged = onChanged;
        _overlay = overlay;
        _clipboard = clipboard;
        _toast = toast;
        _api = api;
        _serverUrl = s.ServerUrl;
        // A missing path shows as an empty box. Persist turns blank text back into null.
        _clientPath = s.AlbionClientPath ?? "";
        _feedDestiny = s.FeedDestiny;
        _feedMarket = s.FeedMarket;
        _feedEvents = s.FeedEvents;
        _feedIslandTimers = s.FeedIslandTimers;
        _feedBank = s.FeedBank;
        _bankLeaderboardOptIn = s.BankLeaderboardOptIn;
        _feedPlayerLog = s.FeedPlayerLog;
        _playerLogIgnoreOwn = s.PlayerLogIgnoreOwn;
        _raidMergeEnabled = s.RaidMergeEnabled;
        _raidGroupToken = s.RaidGroupToken;  // resolved against the list once fetched
        _certPinning = s.CertPinning;
        _overlayEnabled = overlay.Enabled;
        _overlayPort = overlay.Port.ToString();
        _dashboardAutohideZeros = overlay.DashboardAutohideZeros;
        _meterRowCount = overlay.MeterRowCount.ToString();
        _meterShowHeal = overlay.MeterShowHeal;
        _maphideMode = overlay.MaphideMode;
        _maphideSafeList = string.Join("\n", overlay.MaphideSafeList);
        _maphideLabelTemplate = overlay.MaphideLabelTemplate;

        // The updater resolves against the configured server URL.
        _updates = new UpdateService(() => NormalizeServerUrl(ServerUrl));
        _initialized = true;

        // Not awaited: the constructor returns at once, and the status lines change only when the
        // check finishes.
        StartupUpdateCheckAsync();
    }

    [RelayCommand]
    private void Unlink() => _onUnlink();

    [RelayCommand]
    private void Rescan() => _onRescan();

    [RelayCommand]
    private void OpenCaptureLog() => _onOpenCaptureLog();

    /// <summary>
    /// A typed port outside 1..65535 or not a number falls back to the overlay's current port. For
    /// example, "70000" still shows the running port in every copy URL.
    /// </summary>
    private string OverlayBase =>
        $"http://127.0.0.1:{(int.TryParse(OverlayPort, out int p) && p is >= 1 and <= 65535 ? p : _overlay.Port)}/";
    public string OverlayUrl => OverlayBase;

    // Per-overlay source URLs (OBS "Browser Source"), shown under the toggle
    // and used by the copy buttons.
    public string DestinyOverlayUrl => OverlayBase + "destiny";
    public string DashboardOverlayUrl => OverlayBase + "dashboard";
    public string MeterOverlayUrl => OverlayBase + "meter";
    public string MaphideOverlayUrl => OverlayBase + "maphide";

    /// <summary>
    /// "a, b\n\nc" gives a, b, c: newlines and commas both separate names, and blank entries are
    /// dropped.
    /// </summary>
    private static IEnumerable<string> SplitList(string s) =>
        s.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [RelayCommand]
    private async Task CopyUrl(string? url)
    {
        // A null parameter copies the base overlay URL.
        url ??= OverlayUrl;
        await _clipboard.CopyAsync(url);
        _toast.Info("Copied", url);
    }

    /// <summary>
    /// "Report a problem": builds the scrubbed diagnostics file, then opens
    /// Explorer with it selected (for drag-and-drop into Discord) and the
    /// Discord invite.
    /// </summary>
    [RelayCommand]
    private async Task ReportProblem()
    {
        // Compute the state summary on the UI thread (these read the overlay/VM
        // state) and hand it to the builder as a string.
        string state = BuildStateSummary();
        // Off the UI thread: building the file shouldn't freeze the settings
        // panel.
        string? bundle = await Task.Run(() => DiagnosticBundle.Build(state));
        // A null result means the file could not be built. Nothing is opened.
        if (bundle == null)
        {
            _toast.Error("Report a problem", "could not build the diagnostics file");
            return;
        }
        // Select the file in Explorer, then open the Discord invite.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "/select,\"" + bundle + "\"") { UseShellExecute = true }); } catch { }
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://discord.gg/INVITE_CODE")
            { UseShellExecute = true }); } catch { }
        _toast.Info("Diagnostics saved", "scrubbed file on your Desktop - drag it into Discord to send it");
    }

    // Compact snapshot of the overlay/uplink state at bundle time - the raid
    // group is surfaced by name only, never its token.
    private string BuildStateSummary()
    {
        return
            $"overlay: enabled={_overlay.Enabled} port={_overlay.Port} running={_overlay.IsRunning} " +
            $"selectedNodes={_overlay.SelectedNodeIds.Count}\n" +
            $"server: {_api.BaseUrl}\n" +
            $"authMethod: {AuthMethod}\n" +
            $"detectedServer: {DetectedServer}\n" +
            $"feeds: destiny={FeedDestiny} market={FeedMarket} events={FeedEvents} " +
            $"islandTimers={FeedIslandTimers} bank={FeedBank} playerLog={FeedPlayerLog}\n" +
            $"raidMerge: enabled={RaidMergeEnabled} group={SelectedRaidGroup?.Name ?? "none"}\n";
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        UpdateStatus = "checking...";
        var result = await _updates.CheckForUpdateAsync();
        // A found version wins over an error, and an error wins over "up to date".
        UpdateStatus = result.NewVersion != null ? $"v{result.NewVersion} available - restart to apply"
                      : result.Error != null ? $"v{AppVersion} - check failed: {result.Error}"
                      : $"v{AppVersion} - up to date";
        // True only when a newer version was found, so a failed check clears a pending flag.
        UpdatePending = result.NewVersion != null;
    }

    // Normal start: silently look for a newer release and surface it here if
    // one is out (so a manual "check for updates" is never needed to see it).
    private async Task StartupUpdateCheckAsync()
    {
        var result = await _updates.CheckForUpdateAsync();
        // Failures and "no update" stay silent here. The default status text is kept.
        if (result.NewVersion is null)
            return;
        UpdateStatus = $"v{result.NewVersion} available - restart to apply";
        UpdatePending = true;
    }

    [RelayCommand]
    private async Task RestartToUpdate()
    {
        UpdateStatus = "restarting into the update...";
        await _updates.ApplyUpdateAsync(null);
        // Reached only if the apply call returns instead of restarting. The status then says the
        // restart did not happen.
        UpdateStatus = "could not restart now - the update applies on the next launch";
    }

    /// <summary>
    /// Fetch the raid groups the signed-in user belongs to and refill the
    /// dropdown with the approved ones. Re-selects the previously-saved
    /// group if it is still listed.
    /// </summary>
    [RelayCommand]
    private async Task RefreshRaidGroups()
    {
        var res = await _api.GetRaidGroupsAsync();
        if (!res.Ok || res.Value == null)
        {
            _toast.Info("Raid groups", res.Error ?? "could not load groups");
            return;
        }
        // Clear() makes the combo box write a null selection, whose hook drops the token: keep it.
        var token = _raidGroupToken;
        RaidGroups.Clear();
        _raidGroupToken = token;
        // Only approved groups are offered. A saved token for an unapproved group finds no match
        // here.
        foreach (var g in res.Value.Where(g => g.Approved))
            RaidGroups.Add(new RaidGroupOption(g.Token, g.Name));
        // Matched by token, not by name or instance, because the list holds fresh option objects
        // after every refresh.
        var match = RaidGroups.FirstOrDefault(o => o.Token == _raidGroupToken);
        if (match != null) SelectedRaidGroup = match;
        else Persist();
    }

    [ObservableProperty] private string _newRaidGroupName = "";

    [RelayCommand]
    private async Task CreateRaidGroup()
    {
        // Whitespace-only names count as empty and are never sent.
        var name = NewRaidGroupName.Trim();
        if (name.Length == 0)
        {
            _toast.Info("Raid group", "enter a group name first");
            return;
        }
        var res = await _api.CreateRaidGroupAsync(name);
        if (!res.Ok || res.Value is null)
        {
            _toast.Info("Raid group", res.Error ?? "could not create the group");
            return;
        }
        // Cleared only after the server accepted the name, so a failed attempt keeps the text for
        // retrying.
        NewRaidGroupName = "";
        _raidGroupToken = res.Value.Token;
        await RefreshRaidGroups();   // re-selects it via the remembered token
        // Needed when the new group is not in the approved list: then no option matches, the
        // selection does not change, and its change hook never saves the token.
        Persist();                   // new token may have been chosen above
        _toast.Info("Raid group created", $"invite code {res.Value.InviteCode} - share it, or manage on the website");
    }

    // The server URL is typed freehand: accept a host or origin with or
    // without scheme. Without scheme default to https, and on parse failure
    // fall back to the default server instead of leaving an unparseable URL.
    private static string NormalizeServerUrl(string raw)
    {
        var url = raw.Trim();
        if (url.Length > 0 && !url.Contains("://"))
            url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            url = "https://server.example";
        return url;
    }

    private void Persist()
    {
        if (!_initialized)
            return;
        // Every change rebuilds the whole settings record from the current properties. The literal
        // arguments are written the same way on every save, whatever was loaded.
        var updated = new AppSettings(NormalizeServerUrl(ServerUrl),
            string.IsNullOrWhiteSpace(ClientPath) ? null : ClientPath.Trim(),
            FeedDestiny, FeedMarket, FeedEvents, FeedIslandTimers,
            true, true,
            CertPinning,
            null,
            FeedBank, BankLeaderboardOptIn,
            FeedPlayerLog, PlayerLogIgnoreOwn,
            RaidMergeEnabled, _raidGroupToken,
            false);
        _onChanged(updated);
    }

    partial void OnServerUrlChanged(string value) => Persist();
    partial void OnClientPathChanged(string value) => Persist();
    partial void OnFeedDestinyChanged(bool value) => Persist();
    partial void OnFeedMarketChanged(bool value) => Persist();
    partial void OnFeedEventsChanged(bool value) => Persist();
    partial void OnFeedIslandTimersChanged(bool value) => Persist();
    partial void OnFeedBankChanged(bool value) => Persist();
    partial void OnBankLeaderboardOptInChanged(bool value) => Persist();
    partial void OnFeedPlayerLogChanged(bool value) => Persist();
    partial void OnPlayerLogIgnoreOwnChanged(bool value) => Persist();
    partial void OnRaidMergeEnabledChanged(bool value)
    {
        Persist();
        // Fetch this user's raid-group list when the toggle turns on (after
        // the VM is up). Empty list is fine: the dropdown just shows the
        // empty-state label.
        if (_initialized && value)
            _ = RefreshRaidGroups();
    }
    partial void OnSelectedRaidGroupChanged(RaidGroupOption? value)
    {
        if (!_initialized) return;   // SelectedRaidGroup is null until fetched
        // Clearing the selection saves a null token.
        _raidGroupToken = value?.Token;
        Persist();
    }
    partial void OnCertPinningChanged(bool value) => Persist();

    // Overlay settings are not part of AppSettings/Persist: they go straight
    // to OverlayServer instead.
    partial void OnOverlayEnabledChanged(bool value)
    {
        if (!_initialized) return;
        _overlay.SetEnabled(value);
    }

    partial void OnOverlayPortChanged(string value)
    {
        // Raised before the initialization check because every overlay URL is derived from
        // OverlayPort, even when the typed value is not applied.
        OnPropertyChanged(nameof(OverlayUrl));
        OnPropertyChanged(nameof(DestinyOverlayUrl));
        OnPropertyChanged(nameof(DashboardOverlayUrl));
        OnPropertyChanged(nameof(MeterOverlayUrl));
        OnPropertyChanged(nameof(MaphideOverlayUrl));
        if (!_initialized) return;
        // Bad/unparseable input is simply not applied.
        if (int.TryParse(value, out int port) && port is >= 1 and <= 65535)
            _overlay.SetPort(port);
    }

    partial void OnDashboardAutohideZerosChanged(bool value)
    {
        if (!_initialized) return;
        _overlay.SetDashboardAutohideZeros(value);
    }

    partial void OnMeterRowCountChanged(string value)
    {
        if (!_initialized) return;
        // Only 1..50 rows are applied. Other text stays in the box without reaching the overlay.
        if (int.TryParse(value, out int n) && n is >= 1 and <= 50)
            _overlay.SetMeterRowCount(n);
    }

    partial void OnMeterShowHealChanged(bool value)
    {
        if (!_initialized) return;
        _overlay.SetMeterShowHeal(value);
    }

    partial void OnMaphideModeChanged(string value)
    {
        // Skips null, which the mode picker can produce while its selection is cleared.
        if (!_initialized || value == null) return;
        _overlay.SetMaphideMode(value);
    }

    partial void OnMaphideSafeListChanged(string value)
    {
        if (!_initialized) return;
        _overlay.SetMaphideSafeList(SplitList(value));
    }

    partial void OnMaphideLabelTemplateChanged(string value)
    {
        if (!_initialized) return;
        _overlay.SetMaphideLabelTemplate(value);
    }
}
