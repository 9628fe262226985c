/*
 * Tests the desktop shell. Two cases run the app's built-in self-checks through CheckRunner and
 * need a zero exit code and a pass line. One checks that a settings edit merged by
 * MainWindowViewModel.Merge keeps the fields the shell owns. One checks that the diagnostic bundle
 * leaves out the raid group token. One starts the main window on Avalonia's headless platform and
 * opens every screen. The tests that write settings rely on TestHome pointing HOME at a temporary
 * folder before any test runs.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using VeldeRo.App.Views;
using Xunit;

namespace VeldeRo.App.Tests;

public class ShellTests
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew is given this type and uses its BuildAvaloniaApp to build
    /// the real App on the headless platform, so windows lay out and render without a display.
    /// </summary>
    public static class HeadlessApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [Fact]
    public void RegionCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--region-check");
        // Passing output as the message prints the check's whole log when the assertion fails.
        Assert.True(exit == 0 && output.Contains("region-check: ALL PASS"), output);
    }

    [Fact]
    public void DiagCheckPasses()
    {
        var (exit, output) = CheckRunner.Run("--diag-check");
        Assert.True(exit == 0 && output.Contains("diag-check: ALL PASS"), output);
    }

    [Fact]
    public void SettingsEditKeepsTheFieldsTheShellOwns()
    {
        // Each field the shell owns is set away from its default, so a merge that fell back to
        // AppSettings.Default for any of them would be caught.
        var current = AppSettings.Default with
        {
            CaptureOn = false, ServerCaptureAllowed = false, CertPins = ["AB12"], SidebarCollapsed = true,
        };
        AppSettings? saved = null;
        var overlay = new OverlayServer(new DestinyFeed(), new ToastService(), OverlaySettings.Default, persist: false);
        // The save callback merges the view model's update into current, as the main window does,
        // and the other callbacks do nothing; saved stays null until a property change triggers a
        // save.
        var vm = new SettingsViewModel(current, () => { }, () => { }, u => saved = MainWindowViewModel.Merge(current, u),
            overlay, new ClipboardService(), new ToastService(), new ApiClient(), () => { });
        // Setting one property is expected to save at once; the asserts then check that the edited
        // field changed while CaptureOn, ServerCaptureAllowed, SidebarCollapsed and CertPins kept
        // current's values.
        vm.FeedEvents = true;
        Assert.NotNull(saved);
        Assert.True(saved!.FeedEvents);
        Assert.Equal((false, false, true), (saved.CaptureOn, saved.ServerCaptureAllowed, saved.SidebarCollapsed));
        Assert.Equal(["AB12"], saved.CertPins!);
    }

    // The settings file holds the raid group's token; the report shows the group by name only.
    [Fact]
    public void DiagnosticFileHoldsNoRaidGroupToken()
    {
        Directory.CreateDirectory(AppPaths.BaseDir);
        // Saving the token first puts it in the settings file, where the bundle could pick it up.
        AppSettingsStore.Save(AppSettings.Default with { CaptureOn = false, RaidGroupToken = "rgtoken42" });
        // Build can return null, so the NotNull check comes before the file is read.
        var path = DiagnosticBundle.Build("state");
        Assert.NotNull(path);
        Assert.DoesNotContain("rgtoken42", File.ReadAllText(path));
    }

    [Fact]
    public void MainWindowOpensEveryScreen()
    {
        Directory.CreateDirectory(AppPaths.BaseDir);   // under the temporary HOME (TestHome)
        // Capture off: the test opens no capture device.
        AppSettingsStore.Save(AppSettings.Default with { CaptureOn = false });

        using var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
        session.Dispatch(() =>
        {
            var window = new MainWindow();
            window.Show();
            var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
            // While unlinked, the window shows exactly one LinkView.
            Assert.False(vm.IsLinked);
            Assert.Single(window.GetVisualDescendants().OfType<LinkView>());
            vm.IsLinked = true;
            var expected = new Dictionary<string, Type>
            {
                ["Dashboard"] = typeof(DashboardView), ["Market"] = typeof(MarketView), ["Bank"] = typeof(BankView),
                ["Islands"] = typeof(IslandsView), ["Events"] = typeof(EventsView), ["Maps"] = typeof(MapsView),
                ["Players"] = typeof(PlayersView), ["Combat"] = typeof(CombatView), ["CaptureLog"] = typeof(CaptureLogView),
                ["Settings"] = typeof(SettingsView),
            };
            // The screens must come in exactly this key order, not just as the same set.
            Assert.Equal(expected.Keys, vm.Screens.Select(s => s.Key));
            foreach (var screen in vm.Screens)
            {
                vm.SelectedScreen = screen;
                // RunJobs drains pending UI-thread work, so the newly selected view is in the
                // visual tree and visible before the check.
                Dispatcher.UIThread.RunJobs();
                Assert.Contains(window.GetVisualDescendants(), v => v.GetType() == expected[screen.Key] && v.IsVisible);
            }
            // The test expects the toggle, followed by closing the window, to leave
            // SidebarCollapsed true in the settings file that Load reads back.
            vm.ToggleSidebarCommand.Execute(null);
            window.Close();
            Assert.True(AppSettingsStore.Load().SidebarCollapsed);
        }, CancellationToken.None);
    }
}
