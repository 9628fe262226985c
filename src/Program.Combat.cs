/*
 * Runs a combat-meter check over hand-built packets and prints PASS or FAIL per check, returning 0
 * only when every check passes. One registry, roster and tracker are shared by all ten steps, so
 * each step depends on the fights, ids and saved fights left by the steps before it, and the steps
 * cannot be reordered or run alone. Time moves only when the test reassigns `now`. The tracker
 * reads `now` through its `Now` delegate, so each reassignment is what moves the meter's clock.
 */
using VeldeRo.App.Services;

namespace VeldeRo.App;

internal partial class Program
{
    // --combat-check : VERDICTS for the combat meter. Drives the REAL EntityRegistry ->
    //                  PartyRoster -> CombatTracker chain with a fixed clock:
    //                    - HealthUpdate attribution (causer / target / heal / per spell)
    //                    - scopes Self / Party / All and the Join-given local id
    //                    - shares, totals, burst, wall-clock DPS fallback, no NaN
    //                    - fight boundary (9 s gap keeps, 10 s idle ends, fires once)
    //                    - recent fights (newest first, 20 kept), saved fights
    //                      (save / rename / persist round-trip / remove), diff
    //                  Offline; writes nothing to disk.
    private static int CombatCheck()
    {
        var pass = true;
        // A failed check is printed with its optional detail, and the run goes on so that every
        // failure is listed.
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"combat-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            // The `&=` keeps `pass` false after the first failure, whatever the later checks
            // report.
            pass &= ok;
        }

        var t0 = new DateTime(2026, 3, 1, 20, 0, 0, DateTimeKind.Utc);
        var now = t0;
        // The mate's GUID is stored because the roster's join packet names the member by GUID (key
        // 1), not by entity id. Only this character should become a party member.
        var mateGuid = Guid.NewGuid();
        var reg = new EntityRegistry();
        reg.OnPacketBatch([
            Packet("NewCharacter", t0, new() { [0] = 100L, [1] = "Me", [7] = Guid.NewGuid().ToByteArray() }),
            Packet("NewCharacter", t0, new() { [0] = 101L, [1] = "Mate", [7] = mateGuid.ToByteArray() }),
            Packet("NewCharacter", t0, new() { [0] = 102L, [1] = "Stranger", [7] = Guid.NewGuid().ToByteArray() }),
        ]);
        // The roster reads names and GUIDs from the registry that already holds the three
        // characters.
        var roster = new PartyRoster(reg);
        roster.OnPacketBatch([Packet("PartyPlayerJoined", t0, new() { [1] = mateGuid.ToByteArray() })]);
        // The lambda captures the variable `now`, not its value, so later assignments to `now`
        // change what the tracker sees.
        var tr = new CombatTracker(reg, roster, false) { Now = () => now };
        var fired = new List<SavedFight>();
        tr.FightFinalized += fired.Add;
        // Key 0 is the target, key 2 the health change, key 6 the causer and key 7 the spell
        // index. A negative change counts as damage and a positive one as heal. The packet time is
        // the current `now`.
        CapturedPacket Hit(long target, double change, long causer, short spell) =>
            Packet("HealthUpdate", now, new() { [0] = target, [2] = change, [6] = causer, [7] = spell });
        // Adding the values lets one `IsFinite` test catch a NaN or Infinity in any field of the
        // snapshot or of its rows and spells.
        static bool Finite(CombatSnapshot s) =>
            double.IsFinite(s.ElapsedSeconds + s.Burst5sDamage + s.TotalDamage + s.TotalHeal + s.TotalTaken) &&
            s.Rows.All(r => new[] { r.Damage, r.Dps, r.Heal, r.Hps, r.TakenDamage, r.ShareOfTotal, r.ShareOfTop, r.TakenShareOfTotal, r.CombatSeconds }.All(double.IsFinite)
                            && r.Spells.All(x => double.IsFinite(x.ShareOfActor)));

        // 1. Local id and the empty meter.
        var empty = tr.Snapshot(CombatScope.Party);
        // Until the Join response arrives, the tracker has no local player id and the Self scope
        // has no anchor.
        Check("no local id before the Join response", !empty.LocalKnown && tr.LocalPlayerId == null);
        Check("idle meter: no fight, no rows, finite", !empty.HasFight && !empty.Fighting && empty.Rows.Count == 0 && Finite(empty));
        // Key 0 of the Join response is the local player id, which makes id 100 "Me".
        tr.OnPacketBatch([ResponseAt("Join", t0, new() { [0] = 100L, [2] = "Me" })]);
        Check("Join response key 0 sets the local id", tr.LocalPlayerId == 100 && tr.Snapshot(CombatScope.Self).LocalKnown);

        // 2. Attribution at t0 (0 s elapsed).
        tr.OnPacketBatch([
            Hit(500, -1000, 100, 11), Hit(500, -500, 100, 12), Hit(500, -600, 101, 11),
            Hit(500, -300, 102, 11), Hit(100, -200, 500, 3), Hit(100, 150, 101, 20),
        ]);
        // All six hits land at t0, so every total below comes from the first batch alone.
        var all = tr.Snapshot(CombatScope.All);
        MeterRow? Row(CombatSnapshot s, long id) => s.Rows.FirstOrDefault(r => r.Id == id);
        var me = Row(all, 100)!;
        var mob = Row(all, 500);
        // The mob (500) also earns damage, because it is the causer of the -200 against Me.
        Check("damage credited to the causer (key 6)", me.Damage == 1500 && Row(all, 101)?.Damage == 600 && Row(all, 102)?.Damage == 300 && mob?.Damage == 200,
            string.Join(",", all.Rows.Select(r => $"{r.Name}={r.Damage}")));
        // The mob's taken damage is 1000 + 500 + 600 + 300 = 2400.
        Check("damage counted as taken by the target (key 0)", mob?.TakenDamage == 2400 && me.TakenDamage == 200, $"mob={mob?.TakenDamage} me={me.TakenDamage}");
        Check("heal credited to the healer", Row(all, 101)?.Heal == 150 && me.Heal == 0);
        // Spell 11 is one of Me's two damage spells: 1000 of Me's 1500, so its share is 1000 /
        // 1500 ≈ 0.667.
        var s11 = me.Spells.FirstOrDefault(x => x.Index == 11);
        Check("per-spell rows from key 7 with ticks and share of actor",
            me.Spells.Count == 2 && s11 is { Damage: 1000, Ticks: 1 } && Math.Abs(s11.ShareOfActor - 1000.0 / 1500) < 1e-9 && Row(all, 101)!.Spells.Any(x => x is { Index: 20, Heal: 150 }));
        Check("rows sorted by damage, descending", all.Rows.Zip(all.Rows.Skip(1)).All(p => p.First.Damage >= p.Second.Damage));
        // The mob has no NewCharacter packet, so its name falls back to "#" followed by its id.
        Check("names from the registry; unknown ids get a fallback", me.Name == "Me" && mob?.Name == "#500");

        // 3. Scopes.
        var self = tr.Snapshot(CombatScope.Self);
        var party = tr.Snapshot(CombatScope.Party);
        Check("Self scope: only the local player", self.Rows.Count == 1 && self.Rows[0].Id == 100);
        // The stranger (102) dealt damage but never joined the roster, so it must not appear in
        // Party.
        Check("Party scope: self + roster members (not the stranger, not the mob)",
            party.Rows.Select(r => r.Id).OrderBy(i => i).SequenceEqual([100L, 101L]), string.Join(",", party.Rows.Select(r => r.Name)));
        Check("All scope: everyone, the mob included", all.Rows.Count == 4);

        // 4. Shares and totals (Party: Me 1500, Mate 600; only Me took damage).
        var pm = Row(party, 100)!;
        var pmate = Row(party, 101)!;
        // The Party totals are damage 1500 + 600 = 2100 and heal 150. Taken is 200, only Me's,
        // because the mob's 2400 is outside this scope.
        Check("scope totals", party.TotalDamage == 2100 && party.TotalHeal == 150 && party.TotalTaken == 200, $"{party.TotalDamage}/{party.TotalHeal}/{party.TotalTaken}");
        Check("ShareOfTotal = damage / scope total", Math.Abs(pm.ShareOfTotal - 1500.0 / 2100) < 1e-9 && Math.Abs(pmate.ShareOfTotal - 600.0 / 2100) < 1e-9);
        // Me is the top row, so its share is 1. Mate's share is 600 / 1500 = 0.4.
        Check("ShareOfTop = damage / top row", pm.ShareOfTop == 1 && Math.Abs(pmate.ShareOfTop - 0.4) < 1e-9);
        Check("TakenShareOfTotal = taken / scope taken", pm.TakenShareOfTotal == 1 && pmate.TakenShareOfTotal == 0);
        // All hits share t0, so elapsed time is 0. Any rate that divides by elapsed time would
        // give NaN or Infinity unless the tracker guards against zero.
        Check("no NaN / Infinity at 0 s elapsed", Finite(all) && Finite(party) && Finite(self) && all.Fighting && all.ElapsedSeconds == 0);
        Check("snapshot serializes for the overlay", System.Text.Json.JsonSerializer.Serialize(all, ApiClient.Json).Length > 0);

        // 5. In-combat time, wall-clock fallback and burst.
        now = t0.AddSeconds(1);
        tr.OnPacketBatch([Packet("InCombatStateUpdate", now, new() { [0] = 101L, [1] = true })]);
        now = t0.AddSeconds(3);
        tr.OnPacketBatch([Hit(500, -40, 100, 11)]);
        now = t0.AddSeconds(5);
        tr.OnPacketBatch([Packet("InCombatStateUpdate", now, new() { [0] = 101L, [1] = false })]);
        now = t0.AddSeconds(7);
        party = tr.Snapshot(CombatScope.Party);
        pm = Row(party, 100)!;
        pmate = Row(party, 101)!;
        // Me has no measured combat time, so its DPS uses wall-clock time from t0 to +7 s: (1500 +
        // 40) / 7 ≈ 220.
        Check("DPS without in-combat time falls back to wall-clock (CombatTimeMeasured=false)",
            !pm.CombatTimeMeasured && pm.CombatSeconds == 7 && Math.Abs(pm.Dps - 1540.0 / 7) < 1e-9, $"secs={pm.CombatSeconds} dps={pm.Dps}");
        // Mate was in combat from +1 s to +5 s, which is 4 s, so its DPS is 600 / 4 = 150.
        Check("measured in-combat time drives DPS (CombatTimeMeasured=true)",
            pmate.CombatTimeMeasured && pmate.CombatSeconds == 4 && pmate.Dps == 150, $"secs={pmate.CombatSeconds} dps={pmate.Dps}");
        // At +7 s the 5 s window starts at +2 s. It holds only the 40-damage hit at +3 s; all
        // earlier hits fall outside it.
        Check("burst = in-scope damage of the last 5 s", party.Burst5sDamage == 40 && tr.Snapshot(CombatScope.All).Burst5sDamage == 40, $"burst={party.Burst5sDamage}");

        // 6. Fight boundary: hits 9 s apart stay one fight; 10 s idle ends it.
        now = t0.AddSeconds(12);
        tr.OnPacketBatch([Hit(500, -60, 101, 11)]);
        now = t0.AddSeconds(21);
        tr.OnPacketBatch([Hit(500, -100, 100, 12)]);
        // At +30 s it has been 9 s since the last hit, so the fight is still live. Elapsed time
        // runs to `now`.
        now = t0.AddSeconds(30);
        var live = tr.Snapshot(CombatScope.Party);
        Check("9 s gaps keep one fight", live.Fighting && live.FinishedFightCount == 0 && fired.Count == 0 && live.ElapsedSeconds == 30);
        now = t0.AddSeconds(31);
        // At +31 s it has been 10 s since the last hit, so the fight ends inside this Snapshot
        // call. The extra All snapshot must not finalize the fight a second time.
        var ended = tr.Snapshot(CombatScope.Party);
        tr.Snapshot(CombatScope.All);
        Check("10 s without combat ends the fight in Snapshot, FightFinalized fires once",
            fired.Count == 1 && ended.HasFight && !ended.Fighting && ended.FinishedFightCount == 1, $"fired={fired.Count} count={ended.FinishedFightCount}");
        var f1 = fired[0];
        // The duration is 21 s, from t0 to the last hit at +21 s, not to the +31 s when the fight
        // ended.
        Check("finalized fight: self + party rows, duration to the last hit",
            f1.Entities.Select(e => e.Name).OrderBy(n => n).SequenceEqual(["Mate", "Me"]) && f1.DurationSec == 21 && f1.StartedUtc == t0 && f1.Zone == "",
            $"rows={string.Join(",", f1.Entities.Select(e => e.Name))} dur={f1.DurationSec}");
        // Me has 1500 + 40 + 100 = 1640 and Mate has 600 + 60 = 660, a total of 2300.
        Check("ended fight stays on the meter", ended.Rows.Count == 2 && ended.ElapsedSeconds == 21 && ended.TotalDamage == 1640 + 660);
        var rf = tr.RecentFights;
        Check("recent fight recorded", rf.Count == 1 && rf[0].TopContributor == "Me" && rf[0].TotalDamage == 2300 && rf[0].DurationSec == 21);

        // 7. A new hit after the timeout starts a fresh fight.
        now = t0.AddSeconds(100);
        tr.OnPacketBatch([Hit(500, -3000, 100, 11), Hit(500, -200, 101, 11)]);
        live = tr.Snapshot(CombatScope.Party);
        // Fresh rows mean 3000 + 200 = 3200, with nothing carried over from the first fight.
        Check("next hit opens a new fight with fresh rows", live.Fighting && live.TotalDamage == 3200 && live.StartedUtc == now && live.ElapsedSeconds == 0);
        now = t0.AddSeconds(109);
        tr.OnPacketBatch([Hit(500, -1000, 100, 11)]);
        // The last hit was at +109 s, so 16 s of idle time by +125 s ends the second fight on this
        // snapshot.
        now = t0.AddSeconds(125);
        tr.Snapshot(CombatScope.Self);
        Check("second fight finalized", fired.Count == 2 && tr.RecentFights.Count == 2 && tr.RecentFights[0].StartedUtc == t0.AddSeconds(100));

        // 8. Saved fights: save, rename, persist round-trip, remove.
        var rec = tr.RecentFights;
        // RecentFights is newest first, so `rec[1]` is the first fight (Boss A) and `rec[0]` is
        // the second (Boss B).
        var a = tr.SaveFight(rec[1].Seq, "Boss A");
        var b = tr.SaveFight(rec[0].Seq, "Boss B");
        Check("save from recent fights (oldest first)", a != null && b != null && tr.SavedFights.Select(f => f.Label).SequenceEqual(["Boss A", "Boss B"]));
        tr.RenameSavedFight(a!.Id, "Boss A (retry)");
        Check("rename a saved fight", tr.SavedFights[0].Label == "Boss A (retry)");
        // A second tracker is built so that loading from the serialized form proves saved fights
        // survive without the first tracker's memory.
        var copy = new CombatTracker(reg, roster, false);
        copy.LoadFrom(tr.Serialize());
        var ra = copy.SavedFights.FirstOrDefault(f => f.Id == a.Id);
        Check("saved fights persist (round-trip)",
            copy.SavedFights.Count == 2 && ra is { Label: "Boss A (retry)", DurationSec: 21 } && ra.StartedUtc == t0
            && ra.Entities.Count == 2 && ra.Entities[0].Spells.Count == 2 && ra.Entities.Sum(e => e.Damage) == 2300);

        // 9. Diff: A = earlier fight, delta = B - A, plus a total row.
        var (diff, total) = CombatTracker.Diff(b!, a);
        var dMe = diff.FirstOrDefault(r => r.Name == "Me");
        Check("diff: A is the earlier fight, delta = B - A",
            dMe != null && dMe.DamageA == 1640 && dMe.DamageB == 4000 && dMe.DeltaDamage == 2360 && Math.Abs(dMe.DeltaDps - (dMe.DpsB - dMe.DpsA)) < 1e-9,
            dMe == null ? "no Me row" : $"{dMe.DamageA}->{dMe.DamageB}");
        // Fight two totals 3000 + 1000 + 200 = 4200. Against 2300 that is a delta of 1900. Only Me
        // and Mate took part, so there are two rows.
        Check("diff: union of actors + total row", diff.Count == 2 && total.DamageA == 2300 && total.DamageB == 4200 && total.DeltaDamage == 1900);
        tr.RemoveSavedFight(a.Id);
        Check("remove a saved fight", tr.SavedFights.Count == 1 && tr.SavedFights[0].Id == b.Id);

        // 10. Only the last 20 fights are kept, newest first; Reset clears the meter.
        for (var k = 0; k < 25; k++)
        {
            now = t0.AddSeconds(200 + 20 * k);
            tr.OnPacketBatch([Hit(500, -10, 100, 11)]);
        }
        // 20 s after the last hit, this snapshot ends the final fight so that it enters the recent
        // list.
        now = now.AddSeconds(20);
        tr.Snapshot(CombatScope.Party);
        rec = tr.RecentFights;
        Check("recent fights: newest first, 20 kept", rec.Count == 20 && rec.Zip(rec.Skip(1)).All(p => p.First.StartedUtc > p.Second.StartedUtc) && rec[0].StartedUtc == now.AddSeconds(-20));
        tr.Reset();
        var reset = tr.Snapshot(CombatScope.Party);
        // Reset empties the meter but must leave Boss B, the one remaining saved fight, in place.
        Check("reset clears the meter", !reset.HasFight && reset.Rows.Count == 0 && tr.SavedFights.Count == 1);

        Console.WriteLine(pass ? "combat-check: ALL PASS" : "combat-check: FAILED");
        // The return value is the process exit code: 0 when all checks pass, 1 otherwise.
        return pass ? 0 : 1;
    }
}
