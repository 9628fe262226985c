using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

// Run state of the self-checks that pass it by ref to their Check helpers.
struct MarketC { public bool pass; }
struct Diag { public bool pass; }
struct Bank { public bool pass; public System.DateTimeOffset capturedAt; public BankViewModel realVm; }
struct Islands { public bool pass; }
struct IslandChecks { public bool pass; public IslandTimersFeed feed; }
