using Avalonia.Threading;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using VeldeRo.App.Network;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>
/// Live capture: every real pcap device (loopback included) with a BPF filter on the game's Photon
/// UDP ports. Each UDP payload goes through the decoder; the packets reach BatchReady in capture
/// order on the UI thread. Capture only reads traffic, it never sends.
/// </summary>
public sealed class CaptureService
{
    public static readonly int[] PhotonPorts = [5055, 5056, 5058];
    internal static readonly string Filter =
        "udp and (" + string.Join(" or ", PhotonPorts.Select(p => $"port {p}")) + ")";

    private readonly PhotonDecoder _decoder;
    private readonly object _gate = new();
    private readonly List<ILiveDevice> _open = new();
    private List<CapturedPacket> _pending = new();
    private readonly List<string> _servers = new();
    private bool _flushQueued;

    /// <summary>Raised on the UI thread, batches in capture order.</summary>
    public event Action<IReadOnlyList<CapturedPacket>>? BatchReady;
    public event Action<string>? LogMessage;
    /// <summary>Source address of each game server heard from (UDP source port a Photon port).</summary>
    public event Action<string>? ServerSeen;
    /// <summary>No device could be opened: no libpcap/Npcap, or no rights.</summary>
    public event Action? CaptureUnavailable;

    public IReadOnlyList<NetworkDeviceInfo> Devices { get; private set; } = [];
    public bool IsRunning { get { lock (_gate) return _open.Count > 0; } }

    // How work reaches the UI thread; a test may run it inline.
    internal Action<Action> Post { get; set; } = a => Dispatcher.UIThread.Post(a);

    public CaptureService(PhotonDecoder decoder) => _decoder = decoder;

    public void Start()
    {
        if (IsRunning) return;
        var opened = new List<NetworkDeviceInfo>();
        string? error = null;
        try
        {
            var list = LibPcapLiveDeviceList.New();
            for (var i = 0; i < list.Count; i++)
            {
                var dev = list[i];
                // "any" is Linux's cooked pseudo device: it would see each datagram a second time.
                if (dev.Name == "any") continue;
                try
                {
                    dev.Open(new DeviceConfiguration { Mode = DeviceModes.None, ReadTimeout = 250, Immediate = true });
                    if (!Readable(dev.LinkType)) { dev.Close(); continue; }
                    dev.Filter = Filter;
                    dev.OnPacketArrival += OnArrival;
                    dev.StartCapture();
                    lock (_gate) _open.Add(dev);
                    opened.Add(NetworkDeviceInfo.Of(dev.Name, dev.Description, i));
                }
                catch (Exception e)
                {
                    error ??= $"{dev.Name}: {e.Message}";
                    try { dev.Close(); } catch { }
                }
            }
        }
        catch (Exception e) { error = e.GetBaseException().Message; }
        Devices = opened;
        if (opened.Count == 0)
        {
            Report("No capture device could be opened" + (error is null ? "." : $" - {error}"));
            Post(() => CaptureUnavailable?.Invoke());
        }
        else Report($"Capturing on {string.Join(", ", opened.Select(d => d.DisplayName))} - {Filter}");
    }

    public void Stop()
    {
        List<ILiveDevice> devs;
        lock (_gate) { devs = [.. _open]; _open.Clear(); }
        if (devs.Count == 0) return;
        foreach (var d in devs)
        {
            try { d.OnPacketArrival -= OnArrival; d.StopCapture(); d.Close(); } catch { }
        }
        Devices = [];
        Report("Capture is not running.");
    }

    private static bool Readable(LinkLayers l) =>
        l is LinkLayers.Ethernet or LinkLayers.Null or LinkLayers.Loop or LinkLayers.Raw
            or LinkLayers.RawLegacy or LinkLayers.LinuxSll;

    private void OnArrival(object sender, PacketCapture e)
    {
        var raw = e.GetPacket();
        OnFrame(raw.Data, raw.LinkLayerType, raw.Timeval.Date);
    }

    /// <summary>One captured link-layer frame, as a device hands it over.</summary>
    internal void OnFrame(byte[] frame, LinkLayers link, DateTime utc)
    {
        UdpPacket? udp;
        IPPacket? ip;
        try
        {
            var p = Packet.ParsePacket(link, frame);
            udp = p.Extract<UdpPacket>();
            ip = p.Extract<IPPacket>();
        }
        catch { return; }
        if (udp?.PayloadData is not { Length: > 0 } payload) return;
        var server = ip is not null && PhotonPorts.Contains(udp.SourcePort) ? ip.SourceAddress.ToString() : null;
        lock (_gate)
        {
            var packets = _decoder.Decode(payload, utc);
            if (packets.Count == 0 && server is null) return;
            _pending.AddRange(packets);
            if (server is not null && !_servers.Contains(server)) _servers.Add(server);
            if (_flushQueued) return;
            _flushQueued = true;
        }
        Post(Flush);
    }

    private void Flush()
    {
        List<CapturedPacket> batch;
        string[] servers;
        lock (_gate)
        {
            batch = _pending;
            _pending = new();
            servers = [.. _servers];
            _servers.Clear();
            _flushQueued = false;
        }
        foreach (var s in servers) ServerSeen?.Invoke(s);
        if (batch.Count > 0) BatchReady?.Invoke(batch);
    }

    private void Report(string msg) => Post(() => LogMessage?.Invoke(msg));
}
