using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;
using VeldeRo.App.Views;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.ViewModels;

/// <summary>One entry of the left rail.</summary>
public sealed record NavItem(string Key, string Glyph, string Title);

/// <summary>
/// The composition root: loads settings, builds every service, tracker, feed and screen view
/// model, hands each capture batch to all consumers, and saves state on exit.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private AppSettings _settings;
    private ConfigResponse? _config;

    private readonly ProtocolOverrideStore _overrides = new();
    private readonly PhotonDecoder _decoder = new();
    private readonly CaptureService _capture;
    private readonly RegionDetector _region = new(Log.Info);
    private readonly ClusterTracker _cluster = new();
    private readonly EntityRegistry _registry = new();
    private readonly PartyRoster _roster;
    private readonly CombatTracker _combat;
    private readonly RecapTracker _recap = new();
    private readonly MapsHistory _maps = new();
    private readonly PlayerLog _players = new();
    private readonly MarketFeed _market = new(captureTrades: true);
    private readonly EventsFeed _events = new();
    private readonly DestinyFeed _destiny = new();
    private readonly AssetOverviewFeed _bank = new();
    private readonly IslandTimersFeed _islands = new(AppPaths.Islands);
    private readonly IslandSync _islandSync;
    private readonly OverlayServer _overlay;
    private readonly SyncScheduler[] _schedulers;
    private readonly (string Name, Action<IReadOnlyList<CapturedPacket>> Feed)[] _consumers;
    private DispatcherTimer? _saveTimer;
    private bool _attached, _shutDown;

    public ApiClient Api { get; }
    public ToastService Toast { get; } = new();
    public ClipboardService Clipboard { get; } = new();
    public ObservableCollection<ToastItem> Toasts => Toast.Items;

    public DashboardViewModel Dashboard { get; }
    public MarketViewModel Market { get; }
    public BankViewModel Bank { get; }
    public IslandsViewModel Islands { get; }
    public EventsViewModel Events { get; }
    public MapsViewModel Maps { get; }
    public PlayersViewModel Players { get; }
    public CombatViewModel Combat { get; }
    public CaptureLogViewModel CaptureLog { get; }
    public SettingsViewModel Settings { get; }
    public LinkViewModel Link { get; }

    public IReadOnlyList<NavItem> Screens { get; } =
    [
        new("Dashboard", "D", "Dashboard"), new("Market", "M", "Market"), new("Bank", "B", "Bank"),
        new("Islands", "I", "Islands"), new("Events", "E", "Events"), new("Maps", "Z", "Maps"),
        new("Players", "P", "Players"), new("Combat", "C", "Combat"), new("CaptureLog", "L", "Capture Log"),
        new("Settings", "S", "Settings"),
    ];

    [ObservableProperty] private NavItem? _selectedScreen;
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private bool _sidebarCollapsed;
    [ObservableProperty] private bool _isLinked;
    [ObservableProperty] private bool _captureOn;
    [ObservableProperty] private string _statusText = "game server: not detected";

    public double RailWidth => SidebarCollapsed ? 58 : 210;
    public string VersionText => "v" + Settings.AppVersion;

    public MainWindowViewModel()
    {
        _settings = AppSettingsStore.Load();
        _sidebarCollapsed = _settings.SidebarCollapsed;
        _captureOn = _settings.CaptureOn;
        // Pinning is configured before the client is built or any call is made.
        CertPinService.Configure(_settings.CertPinning, _settings.CertPins);
        Api = new ApiClient { BaseUrl = _settings.ServerUrl };
        // Stored credentials alone mark the app linked; the config fetch in AttachHost verifies
        // them later.
        bool hasCredentials = LinkViewModel.RestoreCredentials(Api);
        _isLinked = hasCredentials;

        // Decoder names follow the saved overrides; the capture feeds it.
        _overrides.RegisterSink(_decoder);
        _overrides.Load();
        _capture = new CaptureService(_decoder);

        // Registry before roster before combat: the roster resolves ids through the registry.
        _roster = new PartyRoster(_registry, Log.Info);
        _combat = new CombatTracker(_registry, _roster, load: true);
        // A delegate, so the player log always reads the current local player id.
        _players.LocalPlayerId = () => _combat.LocalPlayerId;
        _registry.Seen += _players.Observe;
        _market.Load();
        _islandSync = new IslandSync(_islands, Api);
        // The overlay reads recap, party combat and location through delegates at request time.
        _overlay = new OverlayServer(_destiny, Toast, null, true, () => _recap.Snapshot(),
            () => _combat.Snapshot(CombatScope.Party), () => (_cluster.CurrentLocationId, _cluster.CurrentClusterName));

        Settings = new SettingsViewModel(_settings, Unlink, Rescan, OnSettingsChanged, _overlay, Clipboard, Toast, Api,
            () => ShowScreen("CaptureLog"));
        Link = new LinkViewModel(Api, Settings);
        Link.Linked += (cfg, method) => { IsLinked = true; ApplyConfig(cfg, method); };
        Dashboard = new DashboardViewModel(Api, _recap, _islands, _maps, _combat) { Copy = Clipboard.CopyAsync };
        Market = new MarketViewModel(_market);
        Events = new EventsViewModel(_events);
        Bank = new BankViewModel(_bank);
        Islands = new IslandsViewModel(_islands, Api);
        Maps = new MapsViewModel(_maps, Clipboard);
        Players = new PlayersViewModel(_players, Clipboard);
        Combat = new CombatViewModel(_combat, _roster, Api, Clipboard, Toast);
        CaptureLog = new CaptureLogViewModel(Api, _overrides, () => _settings.AlbionClientPath ?? "");
        // Runs after the screen view models exist, because it sets their FeedEnabled flags.
        ApplyFeedFlags();
        // The chained assignment gives Settings and the Dashboard the same label.
        if (hasCredentials) Settings.AuthMethod = Dashboard.AuthLabel = AuthMethodOf(Api);

        // Cluster first, so the feeds that read the location see this batch's zone.
        _consumers =
        [
            ("cluster", _cluster.OnPacketBatch), ("registry", _registry.OnPacketBatch), ("party", _roster.OnPacketBatch),
            ("combat", _combat.OnPacketBatch), ("recap", _recap.OnPacketBatch), ("market", _market.OnPacketBatch),
            ("events", _events.OnPacketBatch), ("destiny", _destiny.OnPacketBatch), ("bank", _bank.OnPacketBatch),
            ("islands", _islands.OnPacketBatch), ("capture log", CaptureLog.OnPacketBatch),
        ];
        // Batches go through OnBatch to every consumer in the order above.
        _capture.BatchReady += OnBatch;
        _capture.LogMessage += CaptureLog.OnCaptureLog;
        _capture.ServerSeen += _region.Observe;
        _capture.CaptureUnavailable += () =>
        {
            CaptureLog.NpcapNeeded = true;
            UpdateCaptureStatus("Unavailable", "no capture device could be opened");
        };
        // Posted to the UI thread before any view model is touched.
        _region.RegionChanged += r => Dispatcher.UIThread.Post(() => OnRegionChanged(r));
        _cluster.Changed += OnClusterChanged;
        _combat.FightFinalized += f => Dispatcher.UIThread.Post(() => _ = OnFightFinalized(f));
        _islandSync.SelfCreated += () => Dispatcher.UIThread.Post(() => _ = Islands.RefreshServerAsync());
        _bank.Changed += () => Dashboard.SetBankSnapshot(_bank.Latest);
        Dashboard.SetBankSnapshot(_bank.Latest);
        if (_recap.RestoredLiveAsPaused)
            Toast.Info("Session restored", "the last session was restored paused - resume it on the Dashboard");

        var market = new SyncScheduler(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
            () => IsLinked && _settings.FeedMarket && (_config?.Feeds.Market ?? true), () => _market.HasPending,
            () => Market.PushAsync(Api, PushRegion, Dashboard));
        var destiny = new SyncScheduler(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
            () => IsLinked && _settings.FeedDestiny && (_config?.Feeds.Destiny ?? true), () => _destiny.HasUnpushed,
            () => _destiny.PushAsync(Api, Dashboard));
        // Bank has no server-side switch, only the local one and the link.
        var bank = new SyncScheduler(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30),
            () => IsLinked && _settings.FeedBank, () => _bank.HasUnpushed,
            () => Bank.PushAsync(Api, _settings.BankLeaderboardOptIn));
        // Every feed change pokes its scheduler.
        _market.Changed += () => market.Poke(DateTime.UtcNow);
        _destiny.Changed += () => destiny.Poke(DateTime.UtcNow);
        _bank.Changed += () => bank.Poke(DateTime.UtcNow);
        _schedulers = [market, destiny, bank];

        // Shown before capture is attached; AttachHost replaces it.
        UpdateCaptureStatus(CaptureOn ? "Starting" : "Paused", "passive - read-only");
        SelectedScreen = Screens[0];
    }

    /// <summary>Region for the pushes: the detected server, else the account's.</summary>
    private string PushRegion =>
        (_region.Current != RegionDetector.Unknown ? _region.Current : _config?.Region ?? "").ToLowerInvariant();

    /// <summary>Called once the window is shown: clipboard, toasts, capture, overlay, syncs, config.</summary>
    public void AttachHost(MainWindow host)
    {
        // Guarded so a second call does nothing.
        if (_attached) return;
        _attached = true;
        Clipboard.Attach(host);
        Toast.Attach();
        host.Closing += (_, _) => Shutdown();
        // The designer gets clipboard and toasts but no capture, overlay, syncs or timers.
        if (Design.IsDesignMode) return;
        // Applies the current cluster once, before any change event.
        OnClusterChanged();
        UpdateCapture();
        if (_overlay.Enabled) _overlay.Start();
        foreach (var s in _schedulers) s.Start();
        // Autosaves every 30 s at background priority.
        _saveTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => SaveState());
        _saveTimer.Start();
        if (IsLinked) _ = FetchConfigAsync();
    }

    private async Task FetchConfigAsync()
    {
        var res = await Api.GetConfigAsync();
        if (res.Ok && res.Value is { } cfg)
        {
            ApplyConfig(cfg, AuthMethodOf(Api));
            return;
        }
        Log.Info("config: " + res.Error);
        // A 401 unlinks but does not forget the stored credentials.
        if (res.Status == 401)
        {
            IsLinked = false;
            return;
        }
        // Offline: stay linked, say so.
        Dashboard.ServerState = "offline";
        Dashboard.ServerHost = HostOf(Api.BaseUrl);
        Dashboard.AuthLabel = "not verified - " + res.Error;
    }

    /// <summary>The linked account's config: names, capture switch, protocol overrides, pins.</summary>
    private void ApplyConfig(ConfigResponse cfg, string method)
    {
        _config = cfg;
        Settings.LinkedAccount = cfg.User.DisplayName;
        Settings.AuthMethod = method;
        Dashboard.AuthVerified = true;
        Dashboard.LinkedUser = cfg.User.DisplayName;
        Dashboard.AuthLabel = "verified · " + method;
        Dashboard.ServerState = "online";
        Dashboard.ServerHost = HostOf(Api.BaseUrl);
        // A default ValueKind means the config carried no overrides.
        if (cfg.ProtocolOverrides.ValueKind != default && _overrides.MergeServer(cfg.ProtocolOverrides) > 0)
            Log.Info("config: merged server protocol overrides");
        if (cfg.CertPins is { Count: > 0 } pins)
        {
            // Server pins are saved and take effect at once. An empty list keeps the existing
            // pins.
            SaveSettings(_settings with { CertPins = pins.ToArray() });
            CertPinService.Configure(_settings.CertPinning, _settings.CertPins);
        }
        // Checked only when both versions parse. Version compares numerically, so 1.10 is newer
        // than 1.9.
        if (Version.TryParse(cfg.MinAppVersion, out var min) && Version.TryParse(Settings.AppVersion, out var cur) && min > cur)
            Toast.Info("Update required", $"the server needs v{min} or newer - see Settings > Updates");
        // The config can change the feed and capture switches, so both are reapplied.
        ApplyFeedFlags();
        UpdateCapture();
        _ = Dashboard.LoadBonusAsync(PushRegion);
        _ = Islands.RefreshServerAsync();
        if (_settings.RaidMergeEnabled) Settings.RefreshRaidGroupsCommand.Execute(null);   // resolves the saved group
    }

    private static string AuthMethodOf(ApiClient api) => api.Tokens != null ? "browser sign-in" : "device key";

    /// <summary>
    /// A URL that does not parse is shown as given.
    /// </summary>
    private static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Authority : url;

    private void OnBatch(IReadOnlyList<CapturedPacket> batch)
    {
        foreach (var (name, feed) in _consumers)
        {
            // Each consumer is isolated: one throwing is logged, and the rest still receive the
            // batch.
            try { feed(batch); }
            catch (Exception ex) { Log.Error($"{name}: batch failed: {ex}"); }
        }
    }

    private void OnClusterChanged()
    {
        string id = _cluster.CurrentLocationId, name = _cluster.CurrentClusterName;
        _market.CurrentLocationId = id;
        _islands.SetCluster(id, _cluster.CurrentInstanceGuid, name);
        _players.CurrentZone = name;
        // An empty location id is not recorded in the maps history.
        if (id.Length > 0) _maps.Observe(id, name);
    }

    private void OnRegionChanged(string region)
    {
        Settings.DetectedServer = region;
        StatusText = "game server: " + region;
        Dashboard.Region = region;
        // An unknown region is passed to island sync as null.
        _islandSync.Region = region == RegionDetector.Unknown ? null : region.ToLowerInvariant();
        if (IsLinked && region != RegionDetector.Unknown) _ = Dashboard.LoadBonusAsync(region.ToLowerInvariant());
    }

    private async Task OnFightFinalized(SavedFight f)
    {
        // The zone is the cluster current when the handler runs on the UI thread.
        f.Zone = _cluster.CurrentClusterName;
        // Only entities that did damage or healing count as contributors.
        int contributors = f.Entities.Count(e => e.Damage > 0 || e.Heal > 0);
        if (!IsLinked || !ApiClient.ShouldUploadRaidSlice(_settings.RaidMergeEnabled, _settings.RaidGroupToken, f.DurationSec, contributors))
            return;
        var res = await Api.UploadRaidSliceAsync(ApiClient.BuildRaidSlicePayload(f, _settings.RaidGroupToken!));
        if (!res.Ok) Toast.Error("Raid upload", res.Error ?? "failed");
        else Log.Info($"raid: uploaded a {f.DurationSec:0}s slice");
    }

    /// <summary>Capture runs while the user's switch is on and the server allows it (the server wins).</summary>
    private void UpdateCapture()
    {
        if (!_attached || Design.IsDesignMode) return;
        // The user's switch and the server's flag must both allow capture; no config yet means
        // allowed.
        bool want = CaptureOn && (_config?.CaptureEnabled ?? true);
        if (want && !_capture.IsRunning) _capture.Start();
        else if (!want && _capture.IsRunning) _capture.Stop();
        if (_capture.IsRunning)
            UpdateCaptureStatus("On", $"passive - {_capture.Devices.Count} device(s)");
        else if (want)
            UpdateCaptureStatus("Unavailable", "no capture device could be opened");
        else
            UpdateCaptureStatus(CaptureOn ? "Off" : "Paused", CaptureOn ? "disabled by the server" : "paused by you");
    }

    private void UpdateCaptureStatus(string state, string caption)
    {
        Dashboard.CaptureState = state;
        Dashboard.CaptureCaption = caption;
        // These screens mirror the actual running state, not the switch.
        Market.CaptureRunning = Events.CaptureRunning = Bank.CaptureRunning = _capture.IsRunning;
    }

    private void ApplyFeedFlags()
    {
        var s = _settings;
        _market.Enabled = Market.FeedEnabled = s.FeedMarket;
        _events.Enabled = Events.FeedEnabled = s.FeedEvents;
        _destiny.Enabled = s.FeedDestiny;
        Bank.FeedEnabled = s.FeedBank;
        _islands.Enabled = s.FeedIslandTimers;
        // Island recording pauses with the capture switch.
        _islands.RecordingPaused = !s.CaptureOn;
        // Island sync needs both the feed setting and a link.
        _islandSync.Enabled = s.FeedIslandTimers && IsLinked;
        _players.Enabled = s.FeedPlayerLog;
        _players.IgnoreOwn = s.PlayerLogIgnoreOwn;
    }

    /// <summary>
    /// An unknown key keeps the current screen.
    /// </summary>
    public void ShowScreen(string key) => SelectedScreen = Screens.FirstOrDefault(s => s.Key == key) ?? SelectedScreen;

    partial void OnSelectedScreenChanged(NavItem? value) => CurrentView = value?.Key switch
    {
        "Dashboard" => Dashboard,
        "Market" => Market,
        "Bank" => Bank,
        "Islands" => Islands,
        "Events" => Events,
        "Maps" => Maps,
        "Players" => Players,
        "Combat" => Combat,
        "CaptureLog" => CaptureLog,
        "Settings" => Settings,
        _ => null,
    };

    [RelayCommand]
    private void ToggleSidebar() => SidebarCollapsed = !SidebarCollapsed;

    partial void OnSidebarCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(RailWidth));
        SaveSettings(_settings with { SidebarCollapsed = value });
    }

    partial void OnCaptureOnChanged(bool value)
    {
        SaveSettings(_settings with { CaptureOn = value });
        _islands.RecordingPaused = !value;
        UpdateCapture();
    }

    partial void OnIsLinkedChanged(bool value)
    {
        // Runs on both link and unlink; only unlinking resets the labels below.
        _islandSync.Enabled = _settings.FeedIslandTimers && value;
        if (value) return;
        _config = null;
        Settings.LinkedAccount = Settings.AuthMethod = "not linked";
        Dashboard.AuthVerified = false;
        Dashboard.LinkedUser = "-";
        Dashboard.AuthLabel = "not linked";
        Dashboard.ServerState = "-";
        Dashboard.ServerHost = "";
    }

    /// <summary>
    /// SettingsViewModel writes constants for the fields it does not own; the shell's values of
    /// those four are kept.
    /// </summary>
    internal static AppSettings Merge(AppSettings current, AppSettings updated) => updated with
    {
        CaptureOn = current.CaptureOn,
        ServerCaptureAllowed = current.ServerCaptureAllowed,
        CertPins = current.CertPins,
        SidebarCollapsed = current.SidebarCollapsed,
    };

    private void OnSettingsChanged(AppSettings updated)
    {
        // Saved first, because the lines below read the merged _settings.
        SaveSettings(Merge(_settings, updated));
        Api.BaseUrl = _settings.ServerUrl;
        CertPinService.Configure(_settings.CertPinning, _settings.CertPins);
        ApplyFeedFlags();
    }

    private void Unlink()
    {
        LinkViewModel.ForgetCredentials(Api);
        IsLinked = false;
    }

    private void Rescan() => CaptureLog.RescanCommand.Execute(null);

    private void SaveSettings(AppSettings s)
    {
        _settings = s;
        AppSettingsStore.Save(s);
    }

    private void SaveState()
    {
        // Each save is isolated, so one failing does not stop the rest.
        foreach (var save in new Action[] { _recap.SaveIfDirty, _combat.SaveIfDirty, _maps.SaveIfDirty, _players.SaveIfDirty, _market.SaveIfDirty })
        {
            try { save(); }
            catch (Exception ex) { Log.Error("save: " + ex.Message); }
        }
    }

    private void Shutdown()
    {
        // Closing can fire more than once; only the first call shuts down.
        if (_shutDown) return;
        _shutDown = true;
        // Timers, schedulers, capture and overlay stop before the final save, so nothing changes
        // state after it.
        _saveTimer?.Stop();
        foreach (var s in _schedulers) s.Stop();
        _capture.Stop();
        _overlay.Stop();
        SaveState();
        _islands.Save();
        AppSettingsStore.Save(_settings);
        Log.Info("companion closed");
    }
}
