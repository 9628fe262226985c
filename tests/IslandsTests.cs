using VeldeRo.App.Services;
using Xunit;

namespace VeldeRo.App.Tests;

public class IslandsTests
{
    [Fact]
    public void IslandTimersCheckPassesTwiceWithTheSameHome()
    {
        var home = Directory.CreateTempSubdirectory("veldero-home-").FullName;
        for (int run = 0; run < 2; run++)
        {
            var (exit, output) = CheckRunner.RunIn(home, "--island-timers-check");
            Assert.True(exit == 0 && output.Contains("island-timers-check: ALL PASS"), $"run {run + 1}: {output}");
        }
    }

    [Fact]
    public void IslandsCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--islands-check");
        Assert.True(exit == 0 && output.Contains("islands-check: ALL PASS"), output);
    }

    [Fact]
    public void StoreKeepsTrackedIslandsOnly()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("veldero-isl-").FullName, "islands.json");
        var feed = new IslandTimersFeed(path) { Enabled = true, CurrentIsIsland = true };
        foreach (var guid in new[] { "kept", "dropped" })
        {
            feed.CurrentInstanceGuid = guid;
            feed.OnPacketBatch([new(DateTime.UtcNow, "EVENT", 0, "LaborerObjectInfo", new() { [0] = 1L, [1] = "Ada", [2] = guid, [8] = DateTime.UtcNow.AddHours(3).Ticks })]);
        }
        feed.SetTracked("dropped", false);
        feed.Save();
        var again = new IslandTimersFeed(path);
        Assert.Equal(["kept"], again.Islands.Select(s => s.InstanceGuid));
        Assert.Equal("Ada kept", again.PlotsFor("kept").Single().Label);
        Assert.NotNull(again.Islands[0].NextReadyUtc);
    }
}
