/*
 * Checks how bank data is read. One test runs the built program's --bank-check switch. The others
 * push AssetOverview and BankVaultContents responses straight into
 * AssetOverviewFeed.OnPacketBatch, then read Latest or a BankViewModel built on a fresh feed. Rows
 * come from parallel arrays keyed by number, and the silver totals the tests expect are the wire
 * values divided by 10,000.
 */
using VeldeRo.App.Services;
using Xunit;

namespace VeldeRo.App.Tests;

public class BankTests
{
    static CapturedPacket Overview(Dictionary<byte, object> p) => new(DateTime.UtcNow, "RESPONSE", 0, "AssetOverview", p);

    [Fact]
    public void BankCheckPassesAndLeavesTheDataFolderAlone()
    {
        var home = Directory.CreateTempSubdirectory("veldero-home-").FullName;
        var (exit, output) = CheckRunner.RunIn(home, "--bank-check");
        Assert.True(exit == 0 && output.Contains("bank-check: ALL PASS"), output);
        // The check must not create the app's .config/VeldeRo folder under the HOME it was given.
        Assert.False(Directory.Exists(Path.Combine(home, ".config", "VeldeRo")));
    }

    [Fact]
    public void ShortOptionalAndRequiredArraysStopAtTheShortest()
    {
        var f = new AssetOverviewFeed(persist: false);
        f.OnPacketBatch([Overview(new()
        {
            [0] = DateTime.UtcNow.Ticks, [2] = new long[] { 1, 2, 3 }, [3] = new long[] { 1, 1, 1 },
            [4] = new long[] { 5, 6 }, [5] = new long[] { 10_000, 20_000, 30_000 }, [6] = new[] { "Bob" },
        })]);
        var s = f.Latest!;
        // Keys 2, 3 and 5 hold three entries but key 4 only two, so just two rows are built. Key 6
        // is optional: its single name fills row 0, and row 1 gets empty text. The silver values
        // 10,000 + 20,000 = 30,000 on the wire become a total of 3.
        Assert.Equal(2, s.Rows.Count);
        Assert.Equal(("Bob", "", ""), (s.Rows[0].OwnerName, s.Rows[1].OwnerName, s.Rows[1].Tab));
        Assert.Equal(3, s.TotalSilver);
    }

    [Fact]
    public void MissingTimeOrArrayLeavesTheLastSnapshot()
    {
        var f = new AssetOverviewFeed(persist: false);
        var full = new Dictionary<byte, object> { [0] = DateTime.UtcNow.Ticks, [2] = new long[] { 1 }, [3] = new long[] { 1 }, [4] = new long[] { 1 }, [5] = new long[] { 10_000 } };
        f.OnPacketBatch([Overview(full)]);
        var first = f.Latest;
        // A wrong type at key 5 here, and a missing time at key 0 next, must both be ignored, so
        // Latest stays the very same object.
        f.OnPacketBatch([Overview(new(full) { [5] = "x" })]);
        f.OnPacketBatch([Overview(full.Where(kv => kv.Key != 0).ToDictionary())]);
        Assert.Same(first, f.Latest);
    }

    // The items of the last opened bank come back after a restart (under the tests' temporary HOME).
    [Fact]
    public void BankItemsComeBackAfterARestart()
    {
        new AssetOverviewFeed().OnPacketBatch([new(DateTime.UtcNow, "RESPONSE", 0, "BankVaultContents", new()
            { [0] = 3007L, [2] = new[] { "Main" }, [3] = new long[] { 0 }, [4] = new long[] { 1201 }, [7] = new long[] { 5 } })]);
        // A second feed, built fresh like after a restart, must load what the first one saved.
        var vm = new VeldeRo.App.ViewModels.BankViewModel(new AssetOverviewFeed());
        Assert.Equal(["All", "Main"], vm.TabChips.Select(c => c.Label));
        // Context is the tab name that the stack's tab index at key 3 picks from the names at key
        // 2.
        Assert.Equal("#1201 x5 Main", vm.Results.Select(r => $"{r.Unique} {r.Qty} {r.Context}").Single());
    }
}
