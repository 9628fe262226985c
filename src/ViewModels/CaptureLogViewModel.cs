/*
 * Backs a tab that compares the client's protocol with the app's compiled codes and shows a live
 * packet feed. A scan runs on a worker thread, stores its result in _last, refills Changes and
 * sets the apply and report flags. Applying and reporting both read that stored result, so they do
 * nothing until a scan has succeeded. Capture data is pushed in from outside through OnCaptureLog
 * and OnPacketBatch, which keep a capped, newest-first list of rows.
 */
namespace VeldeRo.App.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using VeldeRo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Capture Log tab: scans the client for changed packets, lets the user apply
/// the mapping and backs the opt-in report. Also shows the live capture feed.
/// </summary>
public partial class CaptureLogViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly ProtocolOverrideStore _overrides;
    private readonly Func<string> _clientPathOverride;
    /// <summary>
    /// Holds the most recent scan, successful or not; apply and report act on whatever was scanned
    /// last.
    /// </summary>
    private ProtocolScanResult? _last;

    [ObservableProperty] private string _clientStatus = "Not scanned yet.";
    [ObservableProperty] private string _clientVersion = "-";
    [ObservableProperty] private string _scanStatus = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _canApply;
    [ObservableProperty] private bool _canReport;
    [ObservableProperty] private string _applyStatus = "";
    [ObservableProperty] private string _reportStatus = "";
    public ObservableCollection<ChangeRow> Changes { get; } = new();

    // -- live capture --------------------------------------------------------
    [ObservableProperty] private string _liveStatus = "Capture is not running.";
    [ObservableProperty] private long _totalPackets;
    [ObservableProperty] private bool _npcapNeeded;
    public bool IsWindows { get; } = OperatingSystem.IsWindows();
    public string CaptureRuntimeHint { get; } = CaptureSetupService.CaptureRuntimeHint();
    public ObservableCollection<LivePacketRow> LivePackets { get; } = new();

    /// <summary>
    /// Caps both how many packets one batch adds and how many rows the live list keeps.
    /// </summary>
    private const int MaxLiveRows = 100;

    public void OnCaptureLog(string msg)
    {
        LiveStatus = msg;
        Log.Info("capture: " + msg);
    }

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        // The total counts every packet in the batch, including those not shown. Any batch
        // arriving proves capture works, so the driver prompt is cleared.
        TotalPackets += batch.Count;
        NpcapNeeded = false;
        // Only the last 100 packets of a batch are inserted, each at index 0, so the newest ends
        // on top. For a batch of 250, packets 151 to 250 are added with 250 first. If 80 rows
        // already exist, a batch of 30 gives 110 rows and the trim below drops the 10 oldest from
        // the bottom.
        foreach (var p in batch.TakeLast(MaxLiveRows))
            LivePackets.Insert(0, new LivePacketRow(
                p.Utc.ToLocalTime().ToString("HH:mm:ss.fff"), p.Kind, p.Code.ToString(),
                p.Name.Length > 0 ? p.Name : "?"));
        while (LivePackets.Count > MaxLiveRows) LivePackets.RemoveAt(LivePackets.Count - 1);
    }

    [ObservableProperty] private string _npcapStatus = "";

    [RelayCommand]
    private async Task InstallNpcapAsync()
    {
        // The driver installer only applies on Windows; other systems just see the setup hint.
        if (!OperatingSystem.IsWindows()) { NpcapStatus = CaptureRuntimeHint; return; }
        NpcapStatus = "Fetching the latest Npcap installer...";
        var setup = new CaptureSetupService();
        var url = await setup.GetLatestNpcapInstallerUrlAsync();
        // If no installer URL is found, or the download or launch reports failure, control falls
        // through to opening the download page.
        if (url is not null && await setup.DownloadAndRunNpcapAsync(url))
        {
            NpcapStatus = "Installer launched - finish it, then flip Capture off and on.";
            return;
        }
        // Fallback: just open the download page.
        try
        {
            Process.Start(new ProcessStartInfo("https://npcap.com/#download") { UseShellExecute = true });
            NpcapStatus = "Opened the Npcap download page - install it, then flip Capture off and on.";
        }
        catch
        {
            // Any exception from starting the shell launch ends here, leaving only a text message.
            NpcapStatus = "Could not launch the installer. Get Npcap from https://npcap.com/#download";
        }
    }

    public CaptureLogViewModel(ApiClient api, ProtocolOverrideStore overrides,
        Func<string> clientPathOverride)
    {
        _api = api;
        _overrides = overrides;
        _clientPathOverride = clientPathOverride;
        // Starts the first scan without awaiting it, so the tab fills itself once created.
        _ = RescanAsync();
    }

    [RelayCommand]
    private async Task RescanAsync()
    {
        // A second request while a scan is running returns at once instead of starting a parallel
        // scan.
        if (Busy) return;
        Busy = true;
        ApplyStatus = "";
        ReportStatus = "";
        var path = _clientPathOverride();
        // The path is read from the delegate on each scan, so a changed setting takes effect on
        // the next rescan.
        var result = await Task.Run(() => new ProtocolScanService().Scan(path));
        _last = result;
        Changes.Clear();

        if (!result.Ok)
        {
            ClientStatus = result.Error ?? "Scan failed.";
            ClientVersion = "-";
            ScanStatus = "";
            CanApply = CanReport = false;
        }
        else
        {
            ClientStatus = $"Client v{result.ClientVersion ?? "?"} - {result.MetadataPath}";
            ClientVersion = $"v{result.ClientVersion ?? "?"}";
            foreach (var c in result.Changes)
                Changes.Add(new ChangeRow(c.Type.ToString(), c.Enum, c.Name,
                    c.AppCode?.ToString() ?? "-", c.ClientCode?.ToString() ?? "-"));
            ScanStatus = result.HasChanges
                ? $"{result.AddedCount} added, {result.RemovedCount} removed, {result.ShiftedCount} shifted"
                  + (result.LowConfidence ? " - LOW CONFIDENCE (anchor mismatch, verify before trusting)" : "")
                : "Protocol matches the compiled enums - no changes.";
            CanApply = result.HasChanges;
            // Reporting is enabled only when there are changes and their fingerprint differs from
            // the last one saved after a successful report. Rescanning the same client revision
            // therefore keeps reporting disabled.
            CanReport = result.HasChanges
                        && ProtocolScanState.Load().LastNotifiedFingerprint != result.Fingerprint;
            if (result.HasChanges && !CanReport) ReportStatus = "Already reported for this client revision.";
        }
        Busy = false;
    }

    [RelayCommand]
    private void ApplyOverrides()
    {
        if (_last is null || !_last.Ok) return;
        // Apply returns how many entries were newly added, so zero means everything was already
        // stored.
        var n = _overrides.Apply(_last.Changes);
        ApplyStatus = n == 0
            ? "Nothing new to apply."
            : $"{n} override {(n == 1 ? "entry" : "entries")} applied and saved.";
    }

    [RelayCommand]
    private async Task ReportAsync()
    {
        // The pattern copies the cached result into a local, so a rescan finishing during the
        // await cannot change what gets reported or saved.
        if (_last is not { Ok: true } scan) return;
        ReportStatus = "Reporting...";
        var payload = new ProtocolReportPayload(
            scan.Fingerprint,
            scan.ClientVersion,
            scan.Changes.Select(c => new ProtocolChangeDto(
                c.Enum, c.Type.ToString(), c.Name, c.AppCode, c.ClientCode)).ToList());
        var result = await _api.ReportProtocolAsync(payload);
        if (result.Ok)
        {
            new ProtocolScanState(scan.Fingerprint, scan.ClientVersion).Save();
            CanReport = false;
            ReportStatus = "Reported to the server.";
        }
        else
        {
            // On failure nothing is saved and reporting stays enabled, so the user can retry.
            ReportStatus = result.Error;
        }
    }
}
