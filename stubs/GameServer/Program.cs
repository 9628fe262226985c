// Stand-in for the game's server. It sends, from 127.0.0.1 on a Photon port to a local socket of its
// own, a scripted series of server datagrams (Protocol18, encoded with the app's PhotonWire writer
// and code tables), so a live capture on the loopback device feeds every tracker. Bounded; then it stops.
// With --client-codes it speaks as the stand-in client (stubs/GameClient): each packet goes under the
// client's code for its name, a name the client removed is not sent, and each round adds its world event.
// Usage: dotnet run --project stubs/GameServer -- [--rounds N] [--delay ms] [--port 5056] [--client-codes]
using System.Net;
using System.Net.Sockets;
using VeldeRo.PhotonWire;
using VeldeRo.Stubs.GameClient;

int rounds = Arg("--rounds", 1), delay = Arg("--delay", 300), port = Arg("--port", 5056);
var clientCodes = args.Contains("--client-codes") ? StandInClient.Tables().ToDictionary(t => (t.Enum, t.Name), t => t.Code) : null;
using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));        // bound, so no ICMP unreachable
using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
var to = (IPEndPoint)sink.Client.LocalEndPoint!;
var seq = 1;
int sent = 0;
for (var r = 0; r < rounds; r++)
{
    var steps = Scenario.Build(DateTime.UtcNow, r);
    if (clientCodes is not null) steps.Add(Scenario.WorldEvent(StandInClient.WorldEvent, r));
    foreach (var step in steps)
    {
        var code = step.Kind == "ENCRYPTED" ? 0 : Code(step);
        if (code is null) { Console.WriteLine($"skipped  {step.Name} (not in the client's tables)"); continue; }
        foreach (var dg in Datagrams(step, code.Value)) { server.Send(dg, dg.Length, to); sent++; }
        Console.WriteLine($"sent {step.Kind,-8} {step.Name} ({code})");
        Thread.Sleep(delay);
    }
}
Console.WriteLine($"game-server: {sent} datagrams sent from 127.0.0.1:{port} to {to}");

// The compiled code of a step's name, or the stand-in client's (null when the client has no such name).
int? Code(Step s)
{
    var en = s.Kind == "EVENT" ? "EventCodes" : "OperationCodes";
    if (clientCodes is not null) return clientCodes.TryGetValue((en, s.Name), out var c) ? c : null;
    return s.Kind == "EVENT" ? (int)Enum.Parse<EventCodes>(s.Name) : (int)Enum.Parse<OperationCodes>(s.Name);
}

IEnumerable<byte[]> Datagrams(Step s, int code)
{
    var msg = s.Kind switch
    {
        "EVENT" => PhotonWriter.Event(code, s.Parameters),
        "REQUEST" => PhotonWriter.Request(code, s.Parameters),
        "RESPONSE" => PhotonWriter.Response(code, s.Parameters),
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
