using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;
using VeldeRo.App.Views;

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

    public ApiClient Api { get; }
    public ToastService Toast { get; } = new();
    public ClipboardService Clipboard { get; } = new();
    public ObservableCollection<ToastItem> Toasts => Toast.Items;

    public DashboardViewModel? Dashboard { get; private set; }
    public MarketViewModel? Market { get; private set; }
    public BankViewModel? Bank { get; private set; }
    public IslandsViewModel? Islands { get; private set; }
    public EventsViewModel? Events { get; private set; }
    public MapsViewModel? Maps { get; private set; }
    public PlayersViewModel? Players { get; private set; }
    public CombatViewModel? Combat { get; private set; }
    public CaptureLogViewModel? CaptureLog { get; private set; }
    public SettingsViewModel? Settings { get; private set; }
    public LinkViewModel? Link { get; private set; }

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
    [ObservableProperty] private string _statusText = "";

    public double RailWidth => SidebarCollapsed ? 58 : 210;
    public string VersionText => "v" + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    public MainWindowViewModel()
    {
        _settings = AppSettingsStore.Load();
        _sidebarCollapsed = _settings.SidebarCollapsed;
        _captureOn = _settings.CaptureOn;
        Api = new ApiClient { BaseUrl = _settings.ServerUrl };
        SelectedScreen = Screens[0];
    }

    /// <summary>Called once the window is shown: clipboard, toasts, and saving on close.</summary>
    public void AttachHost(MainWindow host)
    {
        Clipboard.Attach(host);
        Toast.Attach();
        host.Closing += (_, _) => Shutdown();
    }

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

    partial void OnCaptureOnChanged(bool value) => SaveSettings(_settings with { CaptureOn = value });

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
        SaveSettings(Merge(_settings, updated));
        Api.BaseUrl = _settings.ServerUrl;
    }

    private void SaveSettings(AppSettings s)
    {
        _settings = s;
        AppSettingsStore.Save(s);
    }

    private void Shutdown()
    {
        AppSettingsStore.Save(_settings);
    }
}
