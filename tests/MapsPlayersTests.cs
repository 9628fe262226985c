/*
 * Runs the maps and players self-checks. It then drives MapsViewModel and PlayersViewModel over a
 * MapsHistory and a PlayerLog filled in memory, with enrichment at startup turned off. Both lists
 * are ordered newest first, and filters and search apply on top of each other. The tests check
 * that selection text and totals follow edits and removals.
 */
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using Xunit;

namespace VeldeRo.App.Tests;

public class MapsPlayersTests
{
    [Fact]
    public void MapsCheck()
    {
        var (exit, output) = CheckRunner.Run("--maps-check");
        Assert.True(exit == 0 && output.Contains("maps-check: ALL PASS"), output);
    }

    [Fact]
    public void PlayersCheck()
    {
        var (exit, output) = CheckRunner.Run("--players-check");
        Assert.True(exit == 0 && output.Contains("players-check: ALL PASS"), output);
    }

    private static readonly DateTime T0 = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    private static (MapsHistory, MapsViewModel) Maps()
    {
        var now = T0;
        // Now reads the local variable, so each reassignment sets the time of the next Observe.
        // That puts Martlock at 0, Thetford Portal at 10 and Caerleon at 30 minutes, with the
        // clock left at 40.
        var h = new MapsHistory(enrichOnStartup: false) { Now = () => now };
        h.Observe("c1", "Martlock");
        now = T0.AddMinutes(10);
        h.Observe("c2", "Thetford Portal");
        now = T0.AddMinutes(30);
        h.Observe("c3", "Caerleon");
        now = T0.AddMinutes(40);
        return (h, new MapsViewModel(h, new ClipboardService()));
    }

    private static string Names(MapsViewModel vm) => string.Join(",", vm.Visits.Select(r => r.MapName));

    [Fact]
    public void MapsFiltersAndSearch()
    {
        var (h, vm) = Maps();
        // The history is newest first as well, so index 1 is Thetford Portal and index 0 is
        // Caerleon.
        h.SetPinned(h.Visits[1].Id, true);
        h.SetFavorite(h.Visits[0].Id, true);
        vm.Refresh();
        vm.SetFilterCommand.Execute("Pinned");
        Assert.True(vm.IsFilterPinned && !vm.IsFilterAll);
        Assert.Equal("Thetford Portal", Names(vm));
        vm.SetFilterCommand.Execute("Favorites");
        Assert.Equal("Caerleon", Names(vm));
        vm.SetFilterCommand.Execute("All");
        Assert.Equal("Caerleon,Thetford Portal,Martlock", Names(vm));
        // Search matches the cluster id as well as the map name, ignoring case.
        vm.SearchText = "C1";
        Assert.Equal("Martlock", Names(vm));
        vm.SearchText = "portal";
        Assert.Equal("Thetford Portal", Names(vm));
        vm.SearchText = "nowhere";
        Assert.True(vm.IsEmpty);
    }

    [Fact]
    public void MapsSelectionSurvivesEditsAndFollowsRemoval()
    {
        var (h, vm) = Maps();
        var martlock = vm.Visits[2];
        var thetford = vm.Visits[1];
        vm.UpdateSelection(new List<object> { thetford, martlock });
        // Martlock to Thetford took 10 minutes and Thetford to Caerleon 20, which add up to the 30
        // minutes shown for the two selected maps. No portal times are set yet.
        Assert.Equal(("2 maps", "30m 00s", false), (vm.SelectionText, vm.TotalTravelText, vm.HasPortalTimes));

        thetford.PortalMinutesText = "12";
        // Text that is not a number leaves the earlier 12 in place.
        thetford.PortalMinutesText = "soon";
        martlock.IsPinned = true;
        vm.Refresh();
        Assert.Equal(12, thetford.Visit.PortalMinutes);
        Assert.True(vm.HasPortalTimes && martlock.Visit.Pinned);
        // The rows stay the same objects, so the list keeps its selection.
        Assert.Same(martlock, vm.Visits[2]);
        // Blank text clears the portal time.
        thetford.PortalMinutesText = " ";
        Assert.Null(thetford.Visit.PortalMinutes);

        vm.RemoveVisitCommand.Execute(thetford.Visit);
        vm.Refresh();
        // Martlock stays selected on its own and keeps its 10 minutes.
        Assert.Equal(("Caerleon,Martlock", "1 map", "10m 00s"), (Names(vm), vm.SelectionText, vm.TotalTravelText));
    }

    [Fact]
    public void PlayersRangesSearchAndSelection()
    {
        var now = DateTime.UtcNow;
        var log = new PlayerLog(enrichOnStartup: false) { Enabled = true };
        // Sightings from today, three days ago and two days ago; rows are ordered by last seen,
        // newest first.
        log.Observe(new EntityRegistry.CharacterSighting(1, "Dave", "Knights", now));
        log.Observe(new EntityRegistry.CharacterSighting(2, "Erin", null, now.AddDays(-3)));
        log.Observe(new EntityRegistry.CharacterSighting(3, "Frank", "Knights", now.AddDays(-2)));
        var vm = new PlayersViewModel(log, new ClipboardService());
        string Rows() => string.Join(",", vm.Rows.Select(r => r.Name));

        Assert.Equal(("Dave,Frank,Erin", "3 players"), (Rows(), vm.Summary));
        // Erin has no guild and was seen once, three days ago.
        Assert.Equal(("-", "1x", "3d"), (vm.Rows[2].GuildDisplay, vm.Rows[2].SightingsDisplay, vm.Rows[2].LastSeenDisplay));
        vm.SetRangeCommand.Execute("Today");
        // Today keeps only Dave, and the summary counts the shown rows against all players.
        Assert.Equal(("Dave", "1 of 3 players"), (Rows(), vm.Summary));
        vm.SetRangeCommand.Execute("Guild");
        Assert.True(vm.IsRangeGuild && !vm.IsRangeToday);
        // Guild keeps only players with a guild.
        Assert.Equal("Dave,Frank", Rows());
        vm.SearchText = "FR";
        // Search ignores case.
        Assert.Equal("Frank", Rows());

        vm.UpdateSelection(new List<object> { vm.Rows[0] });
        Assert.True(vm.HasAnySelection);
        vm.RemovePlayerCommand.Execute("Frank");
        vm.Refresh();
        // Removing the selected Frank clears the selection and leaves the filtered list empty.
        Assert.False(vm.HasAnySelection);
        Assert.True(vm.HasNoPlayers && !vm.LogDisabled);
        log.Enabled = false;
        vm.Refresh();
        // With the log turned off, the view shows the disabled state instead of the empty one.
        Assert.True(vm.LogDisabled && !vm.HasNoPlayers);
    }
}
