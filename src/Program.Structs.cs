using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App;

// Run state of the self-checks that pass it by ref to their Check helpers.
struct MarketCheckState { public bool pass; }
struct DiagCheckState { public bool pass; }
struct BankCheckState { public bool pass; public System.DateTimeOffset capturedAt; public BankViewModel viewModel; }
struct IslandsCheckState { public bool pass; }
struct IslandTimersCheckState { public bool pass; public IslandTimersFeed feed; }
