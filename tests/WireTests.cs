/*
 * Tests the PhotonWire decoder. One case runs the app's wire self-check and one decodes a
 * hand-built datagram. Two more build datagrams with PhotonWriter, corrupt one piece, and check
 * that the decoder drops only that piece. Every decode gets the fixed timestamp T0, and None is an
 * empty parameter map.
 */
using Xunit;
using VeldeRo.App.Services;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Tests;

public class WireTests
{
    static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    static readonly Dictionary<byte, object?> None = new();

    [Fact]
    public void WireCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--wire-check");
        Assert.True(exit == 0, output);
        Assert.Contains("wire-check: ALL PASS", output);
    }

    [Fact]
    public void HandWrittenDatagramDecodes()
    {
        byte[] dg =
        [
            0x00, 0x01, 0x00, 0x01, 0, 0, 0, 0, 0, 0, 0, 0,          // header: peer 1, no CRC, 1 command
            0x06, 0x00, 0x00, 0x00, 0, 0, 0, 0x1D, 0, 0, 0, 1,       // reliable, 29 bytes, seq 1
            0xF3, 0x04, 0x01, 0x03,                                 // event, Photon code 1, 3 parameters
            0x01, 0x07, 0x03, (byte)'B', (byte)'o', (byte)'b',      // 1: string "Bob"
            0x00, 0x0B, 0x2A,                                       // 0: int 42 (one byte)
            0xFC, 0x04, 0x1D, 0x00,                                 // 252: short 29, the game code
        ];
        // The game code in parameter 252 becomes Code, and the expected Name is the one that code
        // maps to.
        var p = Assert.Single(new PhotonDecoder().Decode(dg, T0));
        Assert.Equal(("EVENT", (short)29, "NewCharacter"), (p.Kind, p.Code, p.Name));
        Assert.Equal("Bob", p.Parameters[1]);
        Assert.Equal(42, p.Parameters[0]);
    }

    [Fact]
    public void MalformedMessageSkipsOnlyItself()
    {
        var bad = PhotonWriter.Event((int)EventCodes.UpdateFame, new Dictionary<byte, object?> { [1] = 5L });
        bad[^3] = 0x63; // an unknown type code for the last value (the short game code)
        var good = PhotonWriter.Event((int)EventCodes.UpdateMoney, None);
        // Both messages go into one datagram as reliable commands with sequence numbers 1 and 2;
        // only the good one returns, so a bad value skips just the message that holds it.
        var got = new PhotonDecoder().Decode(PhotonWriter.Datagram([PhotonWriter.Reliable(bad, 1), PhotonWriter.Reliable(good, 2)]), T0);
        Assert.Equal("UpdateMoney", Assert.Single(got).Name);
    }

    [Fact]
    public void InconsistentFragmentIsIgnored()
    {
        var msg = PhotonWriter.Response((int)OperationCodes.Join, new Dictionary<byte, object?> { [8] = new string('x', 500) });
        // Only indexes 0 to 2 are used below, so the message must split into at least three
        // fragments.
        var frags = PhotonWriter.Fragments(msg, 50, 200);
        // The same decoder is used for both Decode calls, so fragments stored by the first call
        // are still there for the second.
        var dec = new PhotonDecoder();
        var wrong = (byte[])frags[1].Clone();
        wrong[28] = 0x7F; // offset past the total length
        // With the corrupt copy of fragment 1 ignored, fragments 0 and 2 cannot complete the
        // message, so nothing is returned.
        Assert.Empty(dec.Decode(PhotonWriter.Datagram([wrong, frags[0], frags[2]]), T0));
        // The intact fragment 1 arrives later and completes the message from the stored fragments
        // 0 and 2.
        var p = Assert.Single(dec.Decode(PhotonWriter.Datagram([frags[1]]), T0));
        Assert.Equal(("RESPONSE", "Join"), (p.Kind, p.Name));
        // A length of 500 shows that the whole string survived reassembly.
        Assert.Equal(500, ((string)p.Parameters[8]).Length);
    }
}
