// Stand-in for the game's server. It sends, from 127.0.0.1 on a Photon port to a local socket of its
// own, a scripted series of server datagrams (Protocol18, encoded with the app's PhotonWire writer
// and code tables), so a live capture on the loopback device feeds every tracker. Bounded; then it stops.
// Usage: dotnet run --project stubs/GameServer -- [--rounds N] [--delay ms] [--port 5056]
using System.Net;
using System.Net.Sockets;
using VeldeRo.PhotonWire;

int rounds = Arg("--rounds", 1), delay = Arg("--delay", 300), port = Arg("--port", 5056);
using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));        // bound, so no ICMP unreachable
using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
var to = (IPEndPoint)sink.Client.LocalEndPoint!;
var seq = 1;
int sent = 0;
for (var r = 0; r < rounds; r++)
{
    foreach (var step in Scenario.Build(DateTime.UtcNow, r))
    {
        foreach (var dg in Datagrams(step)) { server.Send(dg, dg.Length, to); sent++; }
        Console.WriteLine($"sent {step.Kind,-8} {step.Name}");
        Thread.Sleep(delay);
    }
}
Console.WriteLine($"game-server: {sent} datagrams sent from 127.0.0.1:{port} to {to}");

IEnumerable<byte[]> Datagrams(Step s)
{
    var msg = s.Kind switch
    {
        "EVENT" => PhotonWriter.Event((int)Enum.Parse<EventCodes>(s.Name), s.Parameters),
        "REQUEST" => PhotonWriter.Request((int)Enum.Parse<OperationCodes>(s.Name), s.Parameters),
        "RESPONSE" => PhotonWriter.Response((int)Enum.Parse<OperationCodes>(s.Name), s.Parameters),
        _ => PhotonWriter.Encrypted(4, new byte[48]),   // "ENCRYPTED": the capture counts and skips it
    };
    if (msg.Length > 1000)
    {
        // A long message goes in fragments, each in its own datagram, the last first.
        var frags = PhotonWriter.Fragments(msg, seq, 400);
        seq += frags.Count;
        for (var i = frags.Count - 1; i >= 0; i--) yield return PhotonWriter.Datagram([frags[i]]);
        yield break;
    }
    yield return PhotonWriter.Datagram([s.Unreliable ? PhotonWriter.Unreliable(msg, seq++) : PhotonWriter.Reliable(msg, seq++)], crc: s.Crc);
}

int Arg(string name, int dflt)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var v) ? v : dflt;
}

record Step(string Kind, string Name, Dictionary<byte, object?> Parameters, bool Crc = false, bool Unreliable = false);
