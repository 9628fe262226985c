using System.Runtime.CompilerServices;

namespace VeldeRo.App.Tests;

// AppPaths fixes its folder the first time any test touches it, and tests run in parallel: HOME
// points at a temporary folder before any test runs, so none can reach the user's own data folder.
static class TestHome
{
    [ModuleInitializer]
    internal static void PointHomeAtTemp()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("veldero-tests-").FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }
}
