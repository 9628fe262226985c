/*
 * Keeps the two separate halves of the islands screen in one view model. The captured half
 * rebuilds its filtered, sorted island list whenever the feed raises Changed or a filter or
 * preference changes. It then restores the previous selection by instance id and rebuilds that
 * island's timers, laborers, plot cards and map. A one-second timer only updates countdowns in
 * place. The server half loads the party island cards, and selecting a card loads its detail and
 * upload keys; most edit commands go through Run, which reports errors in ServerStatus and reloads
 * the detail on success.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldeRo.App.Services;

namespace VeldeRo.App.ViewModels;

/// <summary>
/// The Islands screen. Captured half: the islands of <see cref="IslandTimersFeed"/> with their
/// timers, laborers, plot cards and map, ticking each second. Server half: the party islands of
/// <see cref="ApiClient"/> (detail, payments, cycles, messages, keys, setup); every failed call
/// shows the client's error text in <see cref="ServerStatus"/>.
/// </summary>
public sealed partial class IslandsViewModel : ObservableObject
{
    public static IReadOnlyList<string> PaymentStatuses { get; } = ["pending", "paid", "cancelled"];
    /// <summary>
    /// The allowed values for PaymentDirection; the first is also the default when no payment is
    /// selected.
    /// </summary>
    public static IReadOnlyList<string> Directions { get; } = ["member_to_owner", "owner_to_member"];
    public static IReadOnlyList<IslandSortMode> SortModes { get; } = Enum.GetValues<IslandSortMode>();

    /// <summary>
    /// Whole silver with invariant thousands separators: 1234567 shows as 1,234,567.
    /// </summary>
    public static string Silver(long amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    readonly IslandTimersFeed _feed;
    readonly ApiClient _api;
    /// <summary>
    /// Null when the view model is built without the ticker; Tick can then be called directly.
    /// </summary>
    readonly DispatcherTimer? _tick;
    /// <summary>
    /// Replaced by a copy on each preference change, and that copy is saved immediately.
    /// </summary>
    IslandPrefs _prefs;
    /// <summary>
    /// Instance id of the selected island, kept across list rebuilds because the row objects are
    /// replaced.
    /// </summary>
    string? _selectedGuid;
    /// <summary>
    /// True only while Islands is cleared and refilled, so selection changes raised by the bound
    /// list during that window are ignored.
    /// </summary>
    bool _rebuilding;

    // ---- captured half ----------------------------------------------------------
    public ObservableCollection<IslandSummaryRow> Islands { get; } = new();
    public ObservableCollection<IslandTimerRow> Timers { get; } = new();
    public ObservableCollection<LaborerRow> Laborers { get; } = new();
    public ObservableCollection<PlotCardRow> PlotCards { get; } = new();
    public ObservableCollection<MapSlotVm> MapSlots { get; } = new();
    public ObservableCollection<IslandCandidateRow> Candidates { get; } = new();

    [ObservableProperty] private IslandSummaryRow? _selected;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _renameText = "";
    [ObservableProperty] private string _ownerText = "";
    [ObservableProperty] private IslandSortMode _sort;
    [ObservableProperty] private bool _showMap;
    [ObservableProperty] private bool _showLaborersOnMap;
    [ObservableProperty] private bool _showUntracked;
    [ObservableProperty] private string _emptyText = "";

    public bool HasSelection => Selected is not null;
    /// <summary>
    /// The map shows only when it is enabled and the selected island's layout produced slots.
    /// </summary>
    public bool HasMap => ShowMap && MapSlots.Count > 0;

    // ---- server half -------------------------------------------------------------
    /// <summary>Owned islands first, then joined ones.</summary>
    public ObservableCollection<AppIslandCard> Cards { get; } = new();
    public ObservableCollection<PaymentRowVm> Payments { get; } = new();
    public ObservableCollection<CycleRowVm> Cycles { get; } = new();
    public ObservableCollection<MessageRow> Messages { get; } = new();
    public ObservableCollection<IslandRowVm> IslandSetup { get; } = new();
    public ObservableCollection<KeyRowVm> Keys { get; } = new();

    [ObservableProperty] private AppIslandCard? _selectedCard;
    [ObservableProperty] private AppIslandDetail? _detail;
    [ObservableProperty] private string _serverStatus = "";
    [ObservableProperty] private string _region = "";
    [ObservableProperty] private PaymentRowVm? _selectedPayment;
    [ObservableProperty] private string _paymentDirection = "member_to_owner";
    [ObservableProperty] private string _paymentAmount = "";
    [ObservableProperty] private string _paymentPeriod = "";
    [ObservableProperty] private string _paymentNote = "";
    [ObservableProperty] private CycleRowVm? _selectedCycle;
    [ObservableProperty] private string _cycleDay = "";
    [ObservableProperty] private string _cycleIslands = "";
    [ObservableProperty] private string _cycleAmount = "";
    [ObservableProperty] private string _cycleNotes = "";
    [ObservableProperty] private string _messageText = "";
    [ObservableProperty] private string _intakeCode = "";
    [ObservableProperty] private string _keyLabel = "";
    [ObservableProperty] private string _mintedKey = "";
    [ObservableProperty] private string _setupName = "";
    [ObservableProperty] private string _setupCity = "";
    [ObservableProperty] private string _setupTier = "";
    [ObservableProperty] private string _setupPlots = "";
    [ObservableProperty] private string _setupCrops = "";
    [ObservableProperty] private string _setupLaborers = "";
    [ObservableProperty] private string _setupNotes = "";

    /// <summary>
    /// The permissions come from the loaded detail; no detail or no permissions block means no
    /// editing.
    /// </summary>
    public bool CanEditPayments => Detail?.Can?.Payments == true;
    public bool CanEditCycles => Detail?.Can?.Cycles == true;
    public bool CanEditIslandSetup => Detail?.Can?.IslandSetup == true;
    public bool HasDetail => Detail is not null;

    public IslandsViewModel(IslandTimersFeed feed, ApiClient api, bool startTicker = true)
    {
        _feed = feed;
        _api = api;
        _prefs = IslandPrefs.Load();
        // Assigning the backing fields directly loads the preferences without running the change
        // handlers, which would save them again and rebuild the list.
        _sort = _prefs.Sort;
        _showMap = _prefs.ShowMap;
        _showLaborersOnMap = _prefs.ShowLaborersOnMap;
        _showUntracked = _prefs.ShowUntracked;
        // Subscribed before the first rebuild, so later feed changes rebuild the list too.
        _feed.Changed += RefreshCaptured;
        RefreshCaptured();
        // Without the ticker, countdowns change only when Tick is called.
        if (!startTicker) return;
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += delegate { Tick(DateTime.UtcNow); };
        _tick.Start();
    }

    /// <summary>Repaints every countdown in place (the 1s ticker).</summary>
    public void Tick(DateTime nowUtc)
    {
        // Only repaints existing rows; nothing is re-sorted, so an island that becomes ready keeps
        // its position until the next rebuild.
        foreach (var r in Islands) r.Tick(nowUtc);
        foreach (var r in Timers) r.Tick(nowUtc);
        foreach (var r in Laborers) r.Tick(nowUtc);
        foreach (var r in PlotCards) r.Tick(nowUtc);
        foreach (var r in MapSlots) r.Tick(nowUtc);
    }

    // ---- captured half ------------------------------------------------------------

    partial void OnSearchChanged(string value) => RefreshCaptured();
    /// <summary>
    /// Each preference change is saved and then rebuilds the list, because the sort and the
    /// untracked filter change what the list shows.
    /// </summary>
    partial void OnSortChanged(IslandSortMode value) => SavePrefs();
    partial void OnShowMapChanged(bool value) => SavePrefs();
    partial void OnShowLaborersOnMapChanged(bool value) => SavePrefs();
    partial void OnShowUntrackedChanged(bool value) => SavePrefs();

    void SavePrefs()
    {
        // All four preferences are copied from the current properties, so any one change also
        // saves the current values of the other three.
        _prefs = _prefs with { Sort = Sort, ShowMap = ShowMap, ShowLaborersOnMap = ShowLaborersOnMap, ShowUntracked = ShowUntracked };
        _prefs.Save();
        RefreshCaptured();
    }

    partial void OnSelectedChanged(IslandSummaryRow? value)
    {
        // A list bound to Selected drops it while the rows are rebuilt; the rebuild reselects.
        if (_rebuilding) return;
        // The highlight state is pushed to the rows themselves.
        foreach (var r in Islands) r.IsSelected = r == value;
        // A rebuilt row of the same island keeps what the user is typing.
        if (value?.InstanceGuid != _selectedGuid)
        {
            RenameText = value?.DisplayName ?? "";
            OwnerText = value?.Owner ?? "";
        }
        _selectedGuid = value?.InstanceGuid;
        OnPropertyChanged(nameof(HasSelection));
        // The detail panes are rebuilt on every selection change, including the reselection after
        // a list rebuild.
        RefreshDetail();
    }

    /// <summary>Rebuilds the island list (search, owner, tracked filter and sort) and the selected island.</summary>
    public void RefreshCaptured()
    {
        // The query matches name or owner case-insensitively; untracked islands are hidden unless
        // ShowUntracked is set.
        var q = Search.Trim();
        IEnumerable<IslandSummary> list = _feed.Islands.Where(s => (ShowUntracked || s.Tracked)
            && (q.Length == 0 || s.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Owner.Contains(q, StringComparison.OrdinalIgnoreCase)));
        // The default case sorts by the soonest ready time; islands with no ready time sort last
        // through DateTime.MaxValue.
        list = Sort switch
        {
            IslandSortMode.Name => list.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase),
            IslandSortMode.Owner => list.OrderBy(s => s.Owner, StringComparer.OrdinalIgnoreCase),
            IslandSortMode.Biome => list.OrderBy(s => s.Biome, StringComparer.OrdinalIgnoreCase),
            IslandSortMode.Visited => list.OrderByDescending(s => s.LastVisitedUtc),
            _ => list.OrderBy(s => s.NextReadyUtc ?? DateTime.MaxValue),
        };
        // Taken before the rebuild; the guard stops selection changes during Clear from altering
        // it.
        var keep = _selectedGuid;
        _rebuilding = true;
        Islands.Clear();
        foreach (var s in list) Islands.Add(new IslandSummaryRow(s));
        _rebuilding = false;
        // There are two empty messages: no island matches the filter, or no island has been
        // captured at all.
        EmptyText = Islands.Count > 0 ? "" : _feed.Islands.Count > 0 ? "No island matches." : "No islands captured yet - visit an island with the island feed on.";
        Candidates.Clear();
        foreach (var c in _feed.CandidateStatuses)
            Candidates.Add(new IslandCandidateRow(c.Name, c.Code.ToString(), c.Hits.ToString(), c.LastSeenUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "-"));
        // The same island's new row is selected if it is still listed, otherwise Selected becomes
        // null; when both values are null the setter raises nothing, so the handler is called
        // directly to refresh the details.
        var sel = Islands.FirstOrDefault(r => r.InstanceGuid == keep);
        if (sel == Selected) OnSelectedChanged(sel);
        else Selected = sel;
    }

    void RefreshDetail()
    {
        // All four detail collections are cleared first, so they stay empty when nothing is
        // selected.
        Timers.Clear(); Laborers.Clear(); PlotCards.Clear(); MapSlots.Clear();
        if (Selected is { } sel)
        {
            var plots = _feed.PlotsFor(sel.InstanceGuid);
            // Non-laborer timers are ordered soonest first, with those that have no ready time
            // last; laborers are ordered by label.
            foreach (var t in plots.Where(t => t.Kind != IslandTimerKind.Laborer).OrderBy(t => t.ReadyAtUtc ?? DateTime.MaxValue))
                Timers.Add(new IslandTimerRow(t));
            foreach (var t in plots.Where(t => t.Kind == IslandTimerKind.Laborer).OrderBy(t => t.Label))
                Laborers.Add(new LaborerRow(t));
            var harvests = _feed.HarvestsFor(sel.InstanceGuid);
            int n = 0;
            // Crop and pasture tiles are grouped into one card per plot key, in key order, and the
            // cards are numbered from 1 in that order.
            foreach (var g in plots.Where(t => t.Kind is IslandTimerKind.Crop or IslandTimerKind.Pasture).GroupBy(t => t.PlotKey).OrderBy(g => g.Key))
            {
                var tiles = g.ToList();
                // A plot's crop is the label carried by the most tiles; a tie goes to the label
                // that appears first among the tiles.
                var crop = tiles.GroupBy(t => t.Label).OrderByDescending(x => x.Count()).First().Key;
                // Takes the last matching entry of the harvest list; plot key 0 never matches, so
                // such plots show no harvest summary.
                var last = harvests.LastOrDefault(h => h.PlotKey == g.Key && g.Key != 0);
                PlotCards.Add(new PlotCardRow($"Plot {++n}", crop, tiles,
                    last is null ? "" : IslandTimersFeed.FormatHarvestSummary(last.Items.Zip(last.Counts))));
            }
            BuildMap(sel, plots);
            // The timer rows are ticked once so their countdowns show at once instead of after the
            // next second.
            foreach (var r in Timers) r.Tick(DateTime.UtcNow);
        }
        // Raised even with no selection, because MapSlots was just cleared.
        OnPropertyChanged(nameof(HasMap));
    }

    void BuildMap(IslandSummaryRow sel, IReadOnlyList<IslandTimer> plots)
    {
        // No layout, or a layout without slots, leaves the map empty.
        if (IslandLayout.For(sel.HasBiome ? sel.Biome : null, sel.IsGuild) is not { Slots.Count: > 0 } layout) return;
        var bySlot = new Dictionary<int, List<IslandTimer>>();
        foreach (var t in plots)
        {
            // Timers without both coordinates are skipped, and so are laborers when
            // ShowLaborersOnMap is off.
            if (t is not { PosX: { } x, PosY: { } y } || (t.Kind == IslandTimerKind.Laborer && !ShowLaborersOnMap)) continue;
            // Each timer snaps to its nearest slot; a timer with no slot is dropped, and several
            // timers can share one slot.
            if (layout.WorldToNearestSlot(x, y, t.Kind == IslandTimerKind.Laborer) is not { } slot) continue;
            (bySlot.TryGetValue(slot, out var l) ? l : bySlot[slot] = new()).Add(t);
        }
        var occupied = bySlot.Keys.ToHashSet();
        // Slot positions depend on which slots are occupied, so occupancy is collected before any
        // slot is placed.
        var pos = layout.Slots.Select(s => (Slot: s, P: IslandLayout.EffectivePosition(s, occupied))).ToList();
        // Adds a 20-unit margin around the slot extent and scales both axes by one span, the
        // larger of width and height, so proportions hold; slots spanning 0..260 by 0..100 give a
        // span of 300 and a scale of 1.
        double minX = pos.Min(p => p.P.X) - 20, minY = pos.Min(p => p.P.Y) - 20;
        double span = Math.Max(pos.Max(p => p.P.X) + 20 - minX, pos.Max(p => p.P.Y) + 20 - minY);
        double scale = MapSize / span;
        foreach (var (s, p) in pos)
        {
            var here = bySlot.GetValueOrDefault(s.Index);
            // Each slot gets its occupied flag, the first timer's label and the earliest ready
            // time among its timers, which is null when none has one.
            MapSlots.Add(new MapSlotVm(s, p.X, p.Y, minX, minY, scale, here is not null,
                here?.FirstOrDefault()?.Label ?? "", here?.Select(t => t.ReadyAtUtc).Where(r => r is not null).Min()));
        }
    }

    public const double MapSize = 300;

    /// <summary>
    /// Each of these commands does nothing without a selected island.
    /// </summary>
    [RelayCommand] void ToggleTracked() { if (Selected is { } s) _feed.SetTracked(s.InstanceGuid, !s.Tracked); }
    [RelayCommand] void RenameIsland() { if (Selected is { } s) _feed.Rename(s.InstanceGuid, RenameText); }
    [RelayCommand] void SetOwner() { if (Selected is { } s) _feed.SetOwner(s.InstanceGuid, OwnerText); }
    /// <summary>
    /// The selection is cleared before deleting, so the detail panes are emptied before the feed
    /// changes.
    /// </summary>
    [RelayCommand] void DeleteIsland() { if (Selected is { } s) { Selected = null; _feed.Delete(s.InstanceGuid); } }

    // ---- server half ----------------------------------------------------------------

    partial void OnSelectedCardChanged(AppIslandCard? value) => _ = LoadDetailAsync();

    partial void OnDetailChanged(AppIslandDetail? value)
    {
        // These flags are computed properties, so their change notifications are raised by hand.
        OnPropertyChanged(nameof(CanEditPayments));
        OnPropertyChanged(nameof(CanEditCycles));
        OnPropertyChanged(nameof(CanEditIslandSetup));
        OnPropertyChanged(nameof(HasDetail));
        // Rows copy the permissions once, so they are rebuilt with every detail.
        SelectedPayment = null;
        SelectedCycle = null;
        Payments.Clear(); Cycles.Clear(); Messages.Clear(); IslandSetup.Clear();
        if (value is null) return;
        foreach (var p in value.Payments ?? []) Payments.Add(new PaymentRowVm(this, p));
        var cycles = value.Cycles ?? [];
        // Bars scale to the largest cycle amount, so amounts of 500 and 1000 give 100 and 200;
        // negative amounts give 0, and a maximum of 0 or less is treated as 1, which keeps the
        // division away from zero.
        long max = cycles.Count > 0 ? Math.Max(1, cycles.Max(c => c.Amount)) : 1;
        foreach (var c in cycles) Cycles.Add(new CycleRowVm(this, c, 200.0 * Math.Max(0, c.Amount) / max));
        foreach (var m in value.Messages ?? []) Messages.Add(new MessageRow(m.SenderName, m.Body, m.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm")));
        foreach (var i in value.Islands ?? [])
        {
            var s = i.Setup;
            // Joins crops, the laborer count and notes with " · " and skips blank parts, for
            // example "Wheat · 3 laborers".
            var summary = string.Join(" · ", new[] { s.Crops, s.Laborers is { } l ? $"{l} laborers" : null, s.Notes }.Where(x => !string.IsNullOrWhiteSpace(x)));
            IslandSetup.Add(new IslandRowVm(this, i.Name, s.City ?? "-", s.Tier is { } t ? $"T{t}" : "-", s.Plots?.ToString() ?? "-", summary, s));
        }
        // Region is overwritten only by a non-empty snapshot region; otherwise the current value
        // stays.
        if (value.Snapshot is { Region.Length: > 0 } snap) Region = snap.Region;
    }

    partial void OnSelectedPaymentChanged(PaymentRowVm? value)
    {
        // Fills the form from the detail's payment with the same id; with no selection the form
        // resets to the defaults for a new payment.
        var p = value is null ? null : Detail?.Payments?.FirstOrDefault(x => x.Id == value.Id);
        PaymentDirection = p?.Direction ?? "member_to_owner";
        PaymentAmount = p?.Amount.ToString(CultureInfo.InvariantCulture) ?? "";
        PaymentPeriod = p?.Period ?? "";
        PaymentNote = p?.Note ?? "";
    }

    partial void OnSelectedCycleChanged(CycleRowVm? value)
    {
        var c = value is null ? null : Detail?.Cycles?.FirstOrDefault(x => x.Id == value.Id);
        CycleDay = c?.Day ?? "";
        CycleIslands = c?.Islands.ToString(CultureInfo.InvariantCulture) ?? "";
        CycleAmount = c?.Amount.ToString(CultureInfo.InvariantCulture) ?? "";
        CycleNotes = c?.Notes ?? "";
    }

    /// <summary>Runs one call; a failure shows the client's error, a success reloads the detail.</summary>
    async Task<bool> Run<T>(Task<ApiClient.Result<T>> call, bool reload = true)
    {
        var res = await call;
        if (!res.Ok) { ServerStatus = res.Error ?? "failed"; return false; }
        ServerStatus = "";
        // Callers that refresh something else, like CreateSelfAsync, pass reload false.
        if (reload) await LoadDetailAsync();
        return true;
    }

    [RelayCommand]
    public async Task RefreshServerAsync()
    {
        var res = await _api.GetIslandsAsync();
        if (!res.Ok || res.Value is null) { ServerStatus = res.Error ?? "no data"; return; }
        ServerStatus = "";
        // The selected card is restored by id; if that card is gone, SelectedCard becomes null,
        // which clears the detail.
        var keep = SelectedCard?.Id;
        Cards.Clear();
        foreach (var c in (res.Value.Owned ?? []).Concat(res.Value.Joined ?? [])) Cards.Add(c);
        SelectedCard = Cards.FirstOrDefault(c => c.Id == keep);
    }

    public async Task LoadDetailAsync()
    {
        // With no card, the detail and keys are cleared; a failed detail load leaves the previous
        // detail in place.
        if (SelectedCard is not { } card) { Detail = null; Keys.Clear(); return; }
        var res = await _api.GetIslandDetailAsync(card.Id);
        if (!res.Ok) { ServerStatus = res.Error ?? "failed"; return; }
        Detail = res.Value;
        // Keys are cleared before they are listed, so a failed key list shows no keys while the
        // new detail stays.
        Keys.Clear();
        var keys = await _api.ListUploadKeysAsync(card.Id);
        if (!keys.Ok) { ServerStatus = keys.Error ?? "failed"; return; }
        foreach (var k in keys.Value?.Keys ?? []) Keys.Add(new KeyRowVm(this, k));
    }

    string? CardId => SelectedCard?.Id;

    /// <summary>
    /// Commas are stripped first, so "1,500,000" gives 1500000; any other non-numeric text gives
    /// null.
    /// </summary>
    static long? ParseLong(string s) => long.TryParse(s.Replace(",", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// A leading T or t is stripped, so "T6" and "6" both give 6, matching the T-prefixed tier text
    /// of the setup rows.
    /// </summary>
    static int? ParseInt(string s) => int.TryParse(s.Trim().TrimStart('T', 't'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Blank input becomes null and other text is trimmed, so empty optional fields are sent as
    /// null.
    /// </summary>
    static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    [RelayCommand]
    public async Task CreateSelfAsync()
    {
        // On success the card list is reloaded instead of the detail, so the new island card
        // appears.
        if (await Run(_api.CreateSelfIslandAsync(Blank(Region)), reload: false)) await RefreshServerAsync();
    }

    [RelayCommand]
    public async Task SetRegionAsync()
    {
        if (CardId is { } id && Blank(Region) is { } r) await Run(_api.SetIslandRegionAsync(id, r));
    }

    /// <summary>Adds a payment, or replaces the selected one (PUT) when a payment is selected.</summary>
    [RelayCommand]
    public async Task SavePaymentAsync()
    {
        if (CardId is not { } id) return;
        if (ParseLong(PaymentAmount) is not { } amount) { ServerStatus = "Amount must be a whole number."; return; }
        // An update needs the selected row to still exist in the current detail; otherwise a new
        // payment is added.
        var sel = SelectedPayment is { } row ? Detail?.Payments?.FirstOrDefault(p => p.Id == row.Id) : null;
        // A new payment is sent with no due date; an update keeps the row's status and the
        // existing due date.
        if (sel is null) await Run(_api.AddPaymentAsync(id, new AddPaymentBody(PaymentDirection, amount, Blank(PaymentPeriod), null, Blank(PaymentNote))));
        else await Run(_api.UpdatePaymentAsync(sel.Id, new UpdatePaymentBody(PaymentDirection, amount, SelectedPayment!.Status, Blank(PaymentPeriod), sel.DueDate, Blank(PaymentNote))));
    }

    public Task SetPaymentStatus(string paymentId, string status) => Run(_api.SetPaymentStatusAsync(paymentId, status));
    public Task DeletePayment(string id) => Run(_api.DeletePaymentAsync(id));

    /// <summary>Upserts a cycle, or patches the selected one.</summary>
    [RelayCommand]
    public async Task SaveCycleAsync()
    {
        if (CardId is not { } id) return;
        // An edit sends only what parses, so blank or invalid fields go as null, while notes are
        // always sent trimmed, even when empty.
        if (SelectedCycle is { } c)
        {
            await Run(_api.UpdateCycleAsync(c.Id, new UpdateCycleBody(Blank(CycleDay), ParseInt(CycleIslands), ParseLong(CycleAmount), CycleNotes.Trim())));
            return;
        }
        // A new cycle needs a day, an island count and an amount.
        if (Blank(CycleDay) is not { } day || ParseInt(CycleIslands) is not { } n || ParseLong(CycleAmount) is not { } amount)
        { ServerStatus = "Day, islands and amount are required."; return; }
        await Run(_api.UpsertCycleAsync(id, new CycleBody(day, n, amount, Blank(CycleNotes))));
    }

    public Task DeleteCycle(string id) => Run(_api.DeleteCycleAsync(id));

    [RelayCommand]
    public async Task PostMessageAsync()
    {
        // The input is cleared only after a successful post.
        if (CardId is { } id && Blank(MessageText) is { } text && await Run(_api.PostMessageAsync(id, text))) MessageText = "";
    }

    [RelayCommand]
    public async Task IntakeAsync()
    {
        if (CardId is { } id && Blank(IntakeCode) is { } code && await Run(_api.IntakeSatCodeAsync(id, code))) IntakeCode = "";
    }

    [RelayCommand]
    public async Task MintKeyAsync()
    {
        if (CardId is not { } id) return;
        // An empty label falls back to "desktop".
        var res = await _api.MintUploadKeyAsync(id, Blank(KeyLabel) ?? "desktop");
        if (!res.Ok) { ServerStatus = res.Error ?? "failed"; return; }
        // The secret is shown once, as the server returns it.
        MintedKey = res.Value.ValueKind == JsonValueKind.Object && res.Value.TryGetProperty("key", out var k) ? k.ToString() : res.Value.ToString();
        KeyLabel = "";
        await LoadDetailAsync();
    }

    /// <summary>
    /// Does nothing without a selected card.
    /// </summary>
    public Task RevokeKey(string keyId) => CardId is { } id ? Run(_api.RevokeUploadKeyAsync(id, keyId)) : Task.CompletedTask;

    /// <summary>
    /// Fills the setup editor from a row; null numbers show as empty fields.
    /// </summary>
    public void LoadSetupEditor(string islandName, IslandSetupPatch setup)
    {
        SetupName = islandName;
        SetupCity = setup.City ?? "";
        SetupTier = setup.Tier?.ToString(CultureInfo.InvariantCulture) ?? "";
        SetupPlots = setup.Plots?.ToString(CultureInfo.InvariantCulture) ?? "";
        SetupCrops = setup.Crops ?? "";
        SetupLaborers = setup.Laborers?.ToString(CultureInfo.InvariantCulture) ?? "";
        SetupNotes = setup.Notes ?? "";
    }

    /// <summary>
    /// Builds the patch from the editor, with blank text and unparsable numbers as null.
    /// </summary>
    IslandSetupPatch EditorPatch() => new(Blank(SetupCity), ParseInt(SetupTier), ParseInt(SetupPlots), Blank(SetupCrops), ParseInt(SetupLaborers), Blank(SetupNotes));

    [RelayCommand]
    public async Task SaveSetupAsync()
    {
        if (CardId is { } id && Blank(SetupName) is { } name) await Run(_api.UpdateIslandSetupAsync(id, new IslandSetupBody(name, EditorPatch())));
    }

    [RelayCommand]
    public async Task AddIslandAsync()
    {
        if (CardId is not { } id || Blank(SetupName) is not { } name) return;
        var p = EditorPatch();
        // Only city, tier and plots are sent when adding; the editor's crops, laborers and notes
        // are not.
        await Run(_api.AddIslandAsync(id, new AddIslandBody(name, p.City, p.Tier, p.Plots)));
    }

    public Task RemoveIsland(string name) => CardId is { } id ? Run(_api.RemoveIslandAsync(id, name)) : Task.CompletedTask;
}
