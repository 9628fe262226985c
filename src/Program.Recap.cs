/*
 * Runs RecapTracker against a clock that reads the local now variable, feeding it synthetic
 * packets and checking state changes, gain arithmetic, active time, activities, copy text and the
 * JSON restore. The checks run in sequence on one tracker, and the totals, baselines and clock
 * carry from each check into the next. Changing or reordering one step therefore shifts every
 * later expected number. Extra trackers (cap, idle, back, live, noSession) hold the cases that
 * would disturb the main one. Each Check prints its result, and any failure turns the exit code
 * into 1.
 */
using VeldeRo.App.Services;

namespace VeldeRo.App;

partial class Program
{
    // --recap-check : the real RecapTracker on a fixed clock: the state machine, the gain each
    // packet kind gives, rates, activity time, the JSON round trip and the copy text. Offline; it
    // never saves (load:false, no SaveIfDirty).
    private static int RecapCheck()
    {
        // pass starts true, and any failed Check clears it for good because &= never sets it back.
        bool pass = true;
        void Check(string label, bool ok, string detail = "")
        {
            Console.WriteLine($"recap-check: {label} {(ok ? "PASS" : "FAIL" + (detail.Length > 0 ? " - " + detail : ""))}");
            pass &= ok;
        }
        // Wire amounts are the value times 10000, so 100 silver goes out as 1000000 and the
        // tracker's division brings it back to 100.
        const double Fix = 10000;
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var now = t0;
        // Now reads the captured now variable on each call, so assigning now below moves the
        // tracker's clock; load:false starts the tracker empty.
        var r = new RecapTracker(load: false) { Now = () => now };
        // Each Feed sends a single packet stamped with the current now, unlike the RESPONSE packet
        // built by hand further down.
        void Feed(string name, Dictionary<byte, object?> p) => r.OnPacketBatch([Packet(name, now, p)]);
        void Money(double silver) => Feed("UpdateMoney", new() { [1] = (long)(silver * Fix) });
        double Total(RecapMetric m) => r.SessionTotal(m);
        // Row reads the display row, which can differ from the raw SessionTotal, as Silver net of
        // loot shows.
        RecapMetricRow Row(RecapMetric m) => r.Snapshot().Metrics.First(x => x.Metric == m);

        Check("starts Idle", r.State == RecapState.Idle && r.CanStart && !r.SessionLive && !r.HasSession);

        // Idle: the first total seeds the baseline, a rise is dropped but still moves it.
        Money(100);
        // While Idle the baseline moves from 100 to 150, so the first rise while Recording is
        // measured from 150.
        Money(150);
        r.Start();
        var s = r.Snapshot();
        Check("Start: Recording with activity Auto at index 0",
            r.State == RecapState.Recording && s.ActiveActivityName == "Auto" && s.Activities is [{ Index: 0, Name: "Auto", IsActive: true }],
            $"{r.State} {s.ActiveActivityName} {s.Activities.Count}");
        Check("Recording: live, has session, cannot start", r.SessionLive && r.HasSession && !r.CanStart);
        Check("gains seen while Idle are dropped", Total(RecapMetric.Silver) == 0, $"{Total(RecapMetric.Silver)}");
        // A second Start a minute later must keep the session; the clock then goes back to t0, so
        // active time counts from t0 and reaches 1800 s at 30 minutes.
        now = t0.AddMinutes(1);
        r.Start();
        Check("Start while Recording keeps the session", r.Snapshot().StartedUtc == t0 && r.State == RecapState.Recording);
        now = t0;

        // Running totals: rise -> gain from the moved baseline, a fall only moves the baseline.
        Money(200);
        Check("money rise over the Idle-moved baseline = 50", Total(RecapMetric.Silver) == 50, $"{Total(RecapMetric.Silver)}");
        // Trace: 200 - 150 = 50; the fall to 120 moves the baseline, and 130 adds 10, making 60.
        Money(120);
        Money(130);
        Check("a fall moves the baseline, the next rise counts from it", Total(RecapMetric.Silver) == 60, $"{Total(RecapMetric.Silver)}");
        // ReSpec comes as an array in key 0 whose second entry is the scaled total; 5000 seeds the
        // baseline.
        Feed("UpdateReSpecPoints", new() { [0] = new long[] { 1, (long)(5000 * Fix) } });
        Feed("UpdateReSpecPoints", new() { [0] = new long[] { 1, (long)(5300 * Fix) } });
        Check("ReSpec [type, total*10000]: first seeds, rise of 300 counts", Total(RecapMetric.ReSpec) == 300, $"{Total(RecapMetric.ReSpec)}");

        // Fame: base + premium 50% + additional, times the event multiplier.
        Feed("UpdateFame", new() { [2] = (long)(100 * Fix), [5] = true, [10] = (long)(20 * Fix), [17] = 0f });
        Check("fame: base 100 + premium 50 + additional 20 = 170", Total(RecapMetric.Fame) == 170, $"{Total(RecapMetric.Fame)}");
        // Running trace: 170, then 100 * (1 + 0.5) = 150 gives 320; the negative value keeps 100
        // (420), and the array in key 10 still leaves the 100 base (520).
        Feed("UpdateFame", new() { [2] = (long)(100 * Fix), [17] = 0.5f });
        Check("fame: a positive key 17 scales (100 * 1.5)", Total(RecapMetric.Fame) == 320, $"{Total(RecapMetric.Fame)}");
        Feed("UpdateFame", new() { [2] = (long)(100 * Fix), [17] = -0.5f });
        Check("fame: a negative key 17 leaves the multiplier at 1", Total(RecapMetric.Fame) == 420, $"{Total(RecapMetric.Fame)}");
        Feed("UpdateFame", new() { [2] = (long)(100 * Fix), [10] = new long[] { 5 } });
        Check("fame: additional fame sent as an array is ignored", Total(RecapMetric.Fame) == 520, $"{Total(RecapMetric.Fame)}");
        // With only key 1 present, the value works like money: 1000 seeds and 1050 adds 50, making
        // 570.
        Feed("UpdateFame", new() { [1] = (long)(1000 * Fix) });
        Feed("UpdateFame", new() { [1] = (long)(1050 * Fix) });
        Check("fame: a bare key 1 is a running total (seed, then +50)", Total(RecapMetric.Fame) == 570, $"{Total(RecapMetric.Fame)}");
        // The base 10 counts (580), while key 1 only resets the baseline to 2000, so 14000 then
        // adds 12000, for 12580.
        Feed("UpdateFame", new() { [2] = (long)(10 * Fix), [1] = (long)(2000 * Fix) });
        Feed("UpdateFame", new() { [1] = (long)(14000 * Fix) });
        Check("fame: key 1 beside a base resets the baseline without a gain", Total(RecapMetric.Fame) == 12580, $"{Total(RecapMetric.Fame)}");

        // Other gains.
        Feed("TakeSilver", new() { [3] = 50000L, [5] = 10000L });
        // These keys are not scaled by Fix here: 50000 - 10000 = 40000, and 40000 / 10000 = 4.
        Check("TakeSilver: (key 3 - key 5)/10000 to SilverLoot", Total(RecapMetric.SilverLoot) == 4, $"{Total(RecapMetric.SilverLoot)}");
        Feed("MightAndFavorReceivedEvent", new() { [1] = 20000L, [4] = 30000L });
        Check("Might key 1 and Favor key 4, /10000", Total(RecapMetric.Might) == 2 && Total(RecapMetric.Favor) == 3);
        // 10000 + 20000 = 30000, which is 3 after scaling; key 0 picks the city shown.
        Feed("UpdateFactionStanding", new() { [0] = (byte)1, [1] = 10000L, [2] = 20000L });
        Check("standing: points key 1 + key 2, city 1 = Martlock",
            Total(RecapMetric.FactionPoints) == 3 && r.Snapshot().FactionCity == "Martlock", $"{r.Snapshot().FactionCity}");
        // Currency maps byte 1 to a different city than standing does, and the later packet sets
        // the city shown.
        Feed("UpdateCurrency", new() { [2] = (byte)1, [3] = 70000L });
        Check("currency: coins key 3, city 1 = Lymhurst (its own order)",
            Total(RecapMetric.FactionCoins) == 7 && r.Snapshot().FactionCity == "Lymhurst", $"{r.Snapshot().FactionCity}");
        // A RESPONSE packet with an event name must be ignored, so loot stays at 4.
        r.OnPacketBatch([new CapturedPacket(now, "RESPONSE", 0, "TakeSilver", new() { [3] = 90000L })]);
        Check("only EVENT packets count", Total(RecapMetric.SilverLoot) == 4);
        // The raw Silver total is 60; the row subtracts the 4 silver of loot.
        Check("Silver shown net of loot (60 - 4)", Row(RecapMetric.Silver).SessionTotal == 56, $"{Row(RecapMetric.Silver).SessionTotal}");
        Check("per hour is 0 below one active second", r.SessionPerHour(RecapMetric.Fame) == 0 && Row(RecapMetric.Fame).SessionPerHour == 0);

        // After 30 recorded minutes: 12580 * 3600 / 1800 = 25160 fame per hour.
        now = t0.AddMinutes(30);
        Check("rate = total*3600/active seconds", r.SessionActiveSeconds == 1800 && r.SessionPerHour(RecapMetric.Fame) == 25160,
            $"{r.SessionActiveSeconds} {r.SessionPerHour(RecapMetric.Fame)}");

        // Pause: the clock stops, gains are dropped, baselines move.
        r.Resume();
        // Resume while Recording changes nothing, and the second Pause below does nothing either.
        Check("Resume only from Paused", r.State == RecapState.Recording);
        r.Pause();
        r.Pause();
        Check("Pause from Recording", r.State == RecapState.Paused && r.SessionLive && !r.CanStart);
        // While Paused, 140 moves the silver baseline up from 130, and the 9 silver of loot is
        // dropped.
        Money(140);
        Feed("TakeSilver", new() { [3] = 90000L });
        now = t0.AddMinutes(40);
        Check("Paused: no time, no gains", r.SessionActiveSeconds == 1800 && Total(RecapMetric.SilverLoot) == 4 && Total(RecapMetric.Silver) == 60);
        r.Start();
        Check("Start while Paused does nothing", r.State == RecapState.Paused && r.Snapshot().StartedUtc == t0);
        r.Resume();
        // Counted from 140, the rise is +10, making 70.
        Money(150);
        Check("Resume: the baseline moved while Paused (+10, not +20)", Total(RecapMetric.Silver) == 70, $"{Total(RecapMetric.Silver)}");

        // Activities: time is credited once, to the activity open at the time.
        now = t0.AddMinutes(50);
        // Resumed at 40 minutes, so Auto holds 1800 + 600 = 2400 s when Mining opens at 50.
        r.StartActivity("  Mining ");
        r.StartActivity("   ");
        now = t0.AddMinutes(60);
        // Mining's 10 minutes give it 600 s; one Might point makes the session 3, and Mining's
        // rate 1 * 3600 / 600 = 6.
        Feed("MightAndFavorReceivedEvent", new() { [1] = 10000L });
        s = r.Snapshot();
        Check("StartActivity trims the name and ignores a blank one",
            s.Activities.Count == 2 && s.ActiveActivityName == "Mining", string.Join(",", s.Activities.Select(a => a.Name)));
        Check("activity seconds: Auto 2400, Mining 600", s.Activities[0].ActiveSeconds == 2400 && s.Activities[1].ActiveSeconds == 600,
            $"{s.Activities[0].ActiveSeconds} {s.Activities[1].ActiveSeconds}");
        var might = s.Metrics.First(m => m.Metric == RecapMetric.Might);
        Check("a gain lands on the session and the active activity only",
            might.SessionTotal == 3 && might.ActivityTotal == 1 && might.ActivityPerHour == 6
            && s.Activities[0].Metrics.First(m => m.Metric == RecapMetric.Might).Total == 2);
        // -1 closes the open activity; 7 and -2 are outside the list and leave it closed.
        r.SwitchActivity(-1);
        r.SwitchActivity(7);
        r.SwitchActivity(-2);
        // From 60 to 70 minutes the session reaches 3600 s, but the activities stay at 2400 + 600
        // = 3000; Auto keeps the 3 Favor it got while it was open.
        now = t0.AddMinutes(70);
        Feed("MightAndFavorReceivedEvent", new() { [4] = 10000L });
        s = r.Snapshot();
        Check("SwitchActivity(-1): session time only; out-of-range index ignored",
            s.ActiveActivityName is null && r.SessionActiveSeconds == 3600 && s.Activities.Sum(a => a.ActiveSeconds) == 3000,
            $"{s.ActiveActivityName} {r.SessionActiveSeconds} {s.Activities.Sum(a => a.ActiveSeconds)}");
        Check("with no activity only the session total grows",
            Total(RecapMetric.Favor) == 4 && s.Activities.All(a => a.Metrics.First(m => m.Metric == RecapMetric.Favor).Total == (a.Index == 0 ? 3 : 0)));
        // Auto resumes from 2400 s and has 3000 by 80 minutes.
        r.SwitchActivity(0);
        now = t0.AddMinutes(80);
        Check("switching back resumes that activity's clock", r.Snapshot().Activities[0].ActiveSeconds == 3000);

        var cap = new RecapTracker(load: false) { Now = () => now };
        cap.Start();
        // Auto plus A0 to A98 fill the 100 places, so A99 and "too many" are refused and A98 stays
        // active.
        for (var i = 0; i < 100; i++) cap.StartActivity("A" + i);
        Check("at most 100 activities", cap.Snapshot().Activities.Count == 100 && cap.Snapshot().ActiveActivityName == "A98");
        cap.StartActivity("too many");
        var idle = new RecapTracker(load: false) { Now = () => now };
        idle.StartActivity("x");
        Check("no activity without a live session", !idle.HasSession && cap.Snapshot().Activities.Count == 100);

        // Stop freezes the session.
        r.Stop();
        // Taken at 80 minutes for the restore checks below.
        var stoppedJson = r.Serialize();
        now = t0.AddMinutes(90);
        // After Stop the time stays at 3600 + 600 = 4200 s, and 500 silver adds nothing.
        Money(500);
        Check("Stop: Stopped with StoppedUtc, clock and gains frozen",
            r.State == RecapState.Stopped && r.Snapshot().StoppedUtc == t0.AddMinutes(80) && r.SessionActiveSeconds == 4200
            && Total(RecapMetric.Silver) == 70 && r.CanStart && !r.SessionLive && r.HasSession);

        // Text.
        var text = r.CopyText();
        Check("copy text heads with the state", text.StartsWith("VELDERO recap (Stopped)\n") || text.StartsWith("VELDERO recap (Stopped)\r\n"),
            text.Split('\n')[0]);
        // 12580 must print with a comma group separator whatever the machine culture; Mining's 600
        // s prints as 10m 00s.
        Check("copy text numbers are invariant N0", text.Contains("12,580") && text.Contains("Mining (active 10m 00s)"), text.Replace("\n", " | "));
        // 65 s has no hour part and pads the minutes to two digits; 3723 s = 1 h 2 min 3 s.
        Check("FormatDuration 65 s and 3723 s",
            RecapTracker.FormatDuration(65) == "01m 05s" && RecapTracker.FormatDuration(3723) == "1h 02m 03s");

        // Persistence.
        var back = new RecapTracker(load: false) { Now = () => now };
        back.LoadFrom(stoppedJson);
        Check("JSON writes enums as strings", stoppedJson.Contains("\"State\":\"Stopped\"") && stoppedJson.Contains("\"Fame\":"), stoppedJson);
        // A stopped session comes back stopped, with fame 12580, two activities and 4200 s.
        Check("a Stopped session restores Stopped with its totals",
            back.State == RecapState.Stopped && !back.RestoredLiveAsPaused && back.SessionTotal(RecapMetric.Fame) == 12580
            && back.Snapshot().Activities.Count == 2 && back.SessionActiveSeconds == 4200);

        // Start from Stopped discards the old session: StartedUtc becomes the current 90 minutes,
        // and only a fresh Auto activity exists.
        r.Start();
        Check("Start after Stop opens a new session",
            r.State == RecapState.Recording && r.Snapshot().StartedUtc == now && Total(RecapMetric.Fame) == 0 && r.Snapshot().Activities.Count == 1);
        var live = new RecapTracker(load: false) { Now = () => now };
        live.LoadFrom(r.Serialize());
        Check("a Recording session restores Paused (RestoredLiveAsPaused)", live.State == RecapState.Paused && live.RestoredLiveAsPaused);
        r.Pause();
        live = new RecapTracker(load: false) { Now = () => now };
        live.LoadFrom(r.Serialize());
        Check("a Paused session restores Paused", live.State == RecapState.Paused && live.RestoredLiveAsPaused);
        // Loading an Idle tracker's JSON into live replaces its Paused session with none; a
        // Recording state with a null session also ends up Idle.
        live.LoadFrom(new RecapTracker(load: false).Serialize());
        var noSession = new RecapTracker(load: false);
        noSession.LoadFrom("{\"State\":\"Recording\",\"Session\":null}");
        Check("Idle, or no session, restores Idle",
            live.State == RecapState.Idle && !live.HasSession && noSession.State == RecapState.Idle && !noSession.RestoredLiveAsPaused);

        Console.WriteLine(pass ? "recap-check: ALL PASS" : "recap-check: FAILED");
        return pass ? 0 : 1;
    }
}
