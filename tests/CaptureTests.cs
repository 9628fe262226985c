/*
 * Builds Ethernet/IPv4/UDP frames around Photon datagrams written by PhotonWriter and feeds them
 * to CaptureService.OnFrame. It checks that the decoded packets come out of BatchReady in frame
 * order, carrying the capture time. It also checks that ServerSeen names only the first frame's
 * source and not the client's own address.
 */
using System.Net;
using PacketDotNet;
using VeldeRo.App.Services;
using VeldeRo.PhotonWire;
using Xunit;

namespace VeldeRo.App.Tests;

public class CaptureTests
{
    // A frame as libpcap hands it over on Linux's loopback: Ethernet + IPv4 + UDP + Photon datagram.
    static byte[] Frame(string src, ushort srcPort, string dst, ushort dstPort, byte[] payload)
    {
        var udp = new UdpPacket(srcPort, dstPort) { PayloadData = payload };
        var ip = new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { PayloadPacket = udp };
        // Both MAC addresses are all zero bytes.
        var eth = new EthernetPacket(new(new byte[6]), new(new byte[6]), EthernetType.IPv4) { PayloadPacket = ip };
        // Lengths and checksums are filled in from the inner layer out, so the IPv4 header covers
        // the finished UDP packet.
        udp.UpdateCalculatedValues();
        ip.UpdateCalculatedValues();
        return eth.Bytes;
    }

    [Fact]
    public void CapturedFramesReachTheBatchInOrderAndNameTheServer()
    {
        // Post runs each callback at once on this thread, so BatchReady and ServerSeen have fired
        // before the asserts run.
        var capture = new CaptureService(new PhotonDecoder()) { Post = a => a() };
        var got = new List<CapturedPacket>();
        var servers = new List<string>();
        capture.BatchReady += b => got.AddRange(b);
        capture.ServerSeen += servers.Add;

        var ev = PhotonWriter.Event((int)EventCodes.NewCharacter, new Dictionary<byte, object?> { [0] = 42L, [1] = "Bob" });
        var req = PhotonWriter.Request((int)OperationCodes.FarmableHarvest, new Dictionary<byte, object?> { [0] = 7L });
        var t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        capture.OnFrame(Frame("5.45.187.10", 5056, "192.168.1.5", 50000, PhotonWriter.Datagram([PhotonWriter.Reliable(ev, 1)])), LinkLayers.Ethernet, t);
        // The client's own request: decoded too, but its source is no server.
        capture.OnFrame(Frame("192.168.1.5", 50000, "5.45.187.10", 5056, PhotonWriter.Datagram([PhotonWriter.Reliable(req, 2)])), LinkLayers.Ethernet, t);

        Assert.Equal(["EVENT NewCharacter", "REQUEST FarmableHarvest"], got.Select(p => $"{p.Kind} {p.Name}"));
        Assert.Equal("Bob", got[0].Parameters[1]);
        Assert.Equal(t, got[0].Utc);
        Assert.Equal(["5.45.187.10"], servers);
    }
}
