/*
 * Runs the combat and raid self-checks of the built program. It also wires EntityRegistry,
 * PartyRoster and CombatTracker directly to check Party scope when the roster's member matches no
 * known character.
 */
using VeldeRo.App.Services;
using Xunit;

namespace VeldeRo.App.Tests;

public class CombatTests
{
    [Fact]
    public void CombatCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--combat-check");
        Assert.True(exit == 0 && output.Contains("combat-check: ALL PASS"), output);
    }

    [Fact]
    public void RaidCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--raid-check");
        Assert.True(exit == 0 && output.Contains("raid-check: ALL PASS"), output);
    }

    // The roster knows a member's GUID, but the registry never saw that character's GUID, so the
    // party filter resolves nobody: Party shows self only, and the finished fight holds self only.
    [Fact]
    public void PartyScopeWithUnresolvedRosterShowsSelfOnly()
    {
        var t0 = new DateTime(2026, 3, 1, 20, 0, 0, DateTimeKind.Utc);
        var now = t0;
        static CapturedPacket Ev(string name, DateTime utc, Dictionary<byte, object> p) => new(utc, "EVENT", 0, name, p);
        var reg = new EntityRegistry();
        reg.OnPacketBatch([Ev("NewCharacter", t0, new() { [0] = 100L, [1] = "Me" }), Ev("NewCharacter", t0, new() { [0] = 101L, [1] = "Mate" })]);
        var roster = new PartyRoster(reg);
        // A random GUID that no NewCharacter event carried, so the roster's member maps to no
        // entity.
        roster.OnPacketBatch([Ev("PartyPlayerJoined", t0, new() { [1] = Guid.NewGuid().ToByteArray() })]);
        // Now reads the local variable, so reassigning now later moves the tracker's clock.
        // LocalPlayerId makes 100 the player that Party scope keeps.
        var tr = new CombatTracker(reg, roster, false) { Now = () => now, LocalPlayerId = 100L };
        SavedFight? done = null;
        tr.FightFinalized += f => done = f;

        tr.OnPacketBatch([Ev("HealthUpdate", t0, new() { [0] = 500L, [2] = -100d, [6] = 100L }), Ev("HealthUpdate", t0, new() { [0] = 500L, [2] = -300d, [6] = 101L })]);
        var party = tr.Snapshot(CombatScope.Party);
        Assert.Equal([100L], party.Rows.Select(r => r.Id));
        // Self's 100 damage is the whole party total, so the share is 1.0; Mate's 300 is left out.
        Assert.Equal(1.0, party.Rows[0].ShareOfTotal);

        // Eleven seconds with no new hits is enough for the next Snapshot call to finalize the
        // fight and raise FightFinalized.
        now = t0.AddSeconds(11);
        tr.Snapshot(CombatScope.All);
        Assert.NotNull(done);
        Assert.Equal(["Me"], done!.Entities.Select(e => e.Name));
    }
}
