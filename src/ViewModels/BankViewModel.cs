using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using VeldeRo.App.Services;
using VeldeRo.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

public partial class BankViewModel : ObservableObject
{
    private readonly AssetOverviewFeed _feed;

    // Plenty of room for a search, capped so one broad query can't
    // stamp out thousands of rows.
    private const int MaxResults = 500;

    // Group display name -> Assets/city-crest/<slug>.png.
    // A group without an entry gets no crest.
    private static readonly Dictionary<string, string> CrestSlug =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Fort Sterling"] = "fort-sterling",
            ["Lymhurst"] = "lymhurst",
            ["Bridgewatch"] = "bridgewatch",
            ["Martlock"] = "martlock",
            ["Thetford"] = "thetford",
            ["Caerleon"] = "caerleon",
            ["Brecilien"] = "brecilien",
            ["Hideouts"] = "black-market",
        };

    [ObservableProperty] private bool _captureRunning;
    [ObservableProperty] private bool _feedEnabled;
    [ObservableProperty] private bool _hasBank;
    [ObservableProperty] private bool _hasLiquid;
    [ObservableProperty] private bool _hasBreakdown;
    [ObservableProperty] private bool _hasItems;

    // Header lines for the location cards; "-" while nothing has been
    // captured yet.
    [ObservableProperty] private string _bankTotal = "-";
    [ObservableProperty] private string _bankCapturedAt = "-";
    [ObservableProperty] private string _liquidSilver = "-";
    [ObservableProperty] private string _liquidCapturedAt = "";
    [ObservableProperty] private string _bankBreakdown = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _itemsCapturedAt = "";
    [ObservableProperty] private string _resultSummary = "";
    [ObservableProperty] private string _pushStatus = "nothing pushed yet";

    // The active vault tab filter. Changing it, searching, or new
    // captures all rebuild Results from here — one recalculation path.
    [ObservableProperty] private BankTabChip? _selectedChip;

    public ObservableCollection<BankLocationGroup> Locations { get; } = new();
    public ObservableCollection<BankTabChip> TabChips { get; } = new();
    public ObservableCollection<BankItemResult> Results { get; } = new();

    public bool HasLocations => Locations.Count > 0;
    public bool HasChips => TabChips.Count > 0;
    /// <summary>
    /// Derived from two observable properties, so their change handlers raise it explicitly.
    /// </summary>
    public string StatusLine =>
        "capture " + (CaptureRunning ? "on" : "off") + " · feed "
        + (FeedEnabled ? "enabled" : "disabled in Settings");

    public BankViewModel(AssetOverviewFeed feed)
    {
        _feed = feed;
        // Every feed change rebuilds locations, chips and results together. The call below fills
        // the view from whatever the feed already holds.
        _feed.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>
    /// One push of the latest snapshot to /bank/sync (the caller gates it on FeedBank); the
    /// result shows in PushStatus.
    /// </summary>
    public async Task<bool> PushAsync(ApiClient api, bool optIn)
    {
        if (_feed.BuildPush(optIn) is not { } payload) return true;
        var r = await api.SyncBankAsync(payload);
        if (!r.Ok) { PushStatus = $"push failed at {DateTime.Now:HH:mm:ss} - {r.Error}"; return false; }
        _feed.MarkPushed(payload);
        PushStatus = $"pushed {payload.Locations.Count} locations ({payload.TotalSilver:N0} silver) at {DateTime.Now:HH:mm:ss}";
        return true;
    }

    private void Rebuild()
    {
        RebuildLocations();
        RebuildChips();
        RebuildResults();
    }

    private void RebuildLocations()
    {
        Locations.Clear();
        var snap = _feed.Latest;
        HasBank = snap is not null;

        // Liquid silver joins the bank total below.
        var liquid = _feed.Liquid;
        HasLiquid = liquid is not null;
        if (liquid is not null)
        {
            LiquidSilver = $"{liquid.Silver:N0} silver";
            LiquidCapturedAt = "as of " + RelativeTime(liquid.CapturedAtUtc);
        }
        else
        {
            LiquidSilver = "-";
            LiquidCapturedAt = "";
        }

        // Without a bank snapshot, BankTotal and BankCapturedAt keep whatever values they held
        // before, and only HasBank turns false.
        if (snap is null)
        {
            HasBreakdown = false;
            // HasLocations is computed from Locations.Count, so it has to be raised by hand after
            // every Clear or Add. This early return needs it as well.
            OnPropertyChanged(nameof(HasLocations));
            return;
        }

        var bankSilver = snap.TotalSilver;
        // Without a liquid capture the total is bank silver alone, and the breakdown line is
        // hidden because HasBreakdown stays false.
        var liquidSilver = liquid?.Silver ?? 0;
        BankTotal = (bankSilver + liquidSilver).ToString("N0") + " silver";
        BankCapturedAt = $"captured {snap.CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
        HasBreakdown = liquid is not null;
        if (liquid is not null)
            BankBreakdown = $"{bankSilver:N0} in banks + {liquidSilver:N0} liquid";

        // The dictionary gives lookup by group name, and this list remembers first-seen order,
        // which dictionary enumeration order doesn't promise.
        var order = new List<string>();
        var groups = new Dictionary<string, Agg>();
        foreach (var r in snap.Rows)
        {
            var name = GroupNameFor(r);
            if (!groups.TryGetValue(name, out var g))
            {
                g = new Agg(name);
                groups[name] = g;
                order.Add(name);
            }
            g.Rows.Add(new BankGroupRow(TypeLabel(r.LocationType), RowDetail(r),
                r.ItemCount.ToString("N0"), r.EstimatedValueSilver.ToString("N0")));
            // A running subtotal per group, kept as long because many per-row silver estimates can
            // add up past the range of int.
            g.Value += r.EstimatedValueSilver;
        }

        // Groups keep the order they were first seen in, each with its
        // own subtotal.
        foreach (var name in order)
        {
            var g = groups[name];
            var summary = $"{g.Rows.Count} row{(g.Rows.Count == 1 ? "" : "s")} · {g.Value:N0} silver";
            Locations.Add(new BankLocationGroup(g.Name, summary, g.Rows, CrestUriFor(g.Name)));
        }

        OnPropertyChanged(nameof(HasLocations));
    }

    private void RebuildChips()
    {
        var prevFilter = SelectedChip?.Filter;
        TabChips.Clear();

        var snap = _feed.LatestItems;
        // With no tabs there are no chips at all, not even "All". Clearing SelectedChip drops any
        // stale tab filter.
        if (snap is null || snap.Tabs.Count == 0)
        {
            SelectedChip = null;
            OnPropertyChanged(nameof(HasChips));
            return;
        }

        // The "All" chip carries a null filter, so selecting it skips the tab Where clause in
        // RebuildResults.
        var all = new BankTabChip("All", "", null);
        TabChips.Add(all);
        foreach (var t in snap.Tabs)
            TabChips.Add(new BankTabChip(t.DisplayName, t.ItemCount.ToString("N0"), t.DisplayName));

        // Keeps the tab the user had picked across a recapture when a chip with the same filter
        // still exists; otherwise it falls back to "All". Setting SelectedChip here rebuilds
        // Results, and Rebuild then builds them a second time.
        SelectedChip = TabChips.FirstOrDefault(c => c.Filter == prevFilter) ?? all;

        OnPropertyChanged(nameof(HasChips));
    }

    partial void OnCaptureRunningChanged(bool value) => OnPropertyChanged(nameof(StatusLine));
    partial void OnFeedEnabledChanged(bool value) => OnPropertyChanged(nameof(StatusLine));
    partial void OnSearchChanged(string value) => RebuildResults();
    partial void OnSelectedChipChanged(BankTabChip? value) => RebuildResults();

    /// <summary>
    /// Display name for a resolved location name: a "Bank of " prefix and
    /// a " Market" suffix are stripped. Falls back to the input when
    /// nothing would be left.
    /// </summary>
    private static string CityDisplay(string name)
    {
        var n = name;
        if (n.StartsWith("Bank of ", StringComparison.OrdinalIgnoreCase))
            n = n["Bank of ".Length..];
        if (n.EndsWith(" Market", StringComparison.OrdinalIgnoreCase))
            n = n[..^" Market".Length];
        // Stripping can empty the string. "Bank of  Market" trims to "", so the untouched input is
        // returned instead.
        return n.Length > 0 ? n : name;
    }

    /// <summary>Card group for a row: blackbank tabs go under Hideouts,
    /// islands under Islands, everything else under its resolved city.</summary>
    private static string GroupNameFor(BankLocationRow r)
    {
        // Blackbank tabs are checked before the island type, so a blackbank row is grouped under
        // Hideouts whatever its LocationType.
        if (r.Tab is { Length: > 0 } rt &&
            rt.StartsWith("BLACKBANK-", StringComparison.OrdinalIgnoreCase))
            return "Hideouts";
        if (r.LocationType == 3) return "Islands";
        // A non-empty Tab wins over LocationId as the key to resolve. An unresolved key is shown
        // as it stands, after the prefix and suffix trimming.
        var raw = r.Tab is { Length: > 0 } t ? t : r.LocationId;
        return CityDisplay(ClusterNameMap.Shared.TryResolve(raw, out var name) ? name : raw);
    }

    private static string? CrestUriFor(string groupName) =>
        CrestSlug.TryGetValue(groupName, out var slug)
            ? $"avares://VeldeRo.App/Assets/city-crest/{slug}.png"
            : null;

    /// <summary>Coarse age of a UTC timestamp: "just now", then minutes,
    /// hours or days ago.</summary>
    private static string RelativeTime(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        // A timestamp in the future, from clock skew, is clamped to zero and reads "just now"
        // instead of a negative age.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalSeconds < 45) return "just now";
        // Rounding means 59.6 minutes shows "60m ago"; hours switch over only at a full 60. Days
        // truncate instead, so 47 hours reads "1d ago".
        if (age.TotalMinutes < 60) return $"{(int)Math.Round(age.TotalMinutes)}m ago";
        if (age.TotalHours < 24) return $"{(int)Math.Round(age.TotalHours)}h ago";
        return $"{(int)age.TotalDays}d ago";
    }

    /// <summary>Detail column for a location row: the bank resolved from a
    /// "BLACKBANK-&lt;seed&gt;" tab and/or the owner. "-" when a row has
    /// neither.</summary>
    private static string RowDetail(BankLocationRow r)
    {
        string? bank = null;
        if (r.Tab is { Length: > 0 } t &&
            t.StartsWith("BLACKBANK-", StringComparison.OrdinalIgnoreCase))
        {
            var seed = t["BLACKBANK-".Length..];
            bank = ClusterNameMap.Shared.TryResolve(seed, out var name) ? name : seed;
        }
        var owner = r.OwnerName;
        if (bank is not null && !string.IsNullOrEmpty(owner)) return $"{bank} · {owner}";
        if (bank is not null) return bank;
        return string.IsNullOrEmpty(owner) ? "-" : owner;
    }

    /// <summary>
    /// Unlisted type codes show up as "#&lt;code&gt;" instead of being hidden. Code 3 is also the
    /// one GroupNameFor sends to Islands.
    /// </summary>
    private static string TypeLabel(int t) => t switch
    {
        0 => "Bank tab",
        1 => "Vault",
        3 => "Island",
        4 => "Blackbank",
        5 => "Other",
        _ => $"#{t}"
    };

    // Fills a row's icon in the background; empty names and names
    // starting with '#' get no lookup and keep their placeholder.
    private static async Task LoadIconAsync(BankItemResult r)
    {
        // Checking Length first keeps the '#' index check from throwing on an empty name.
        if (r.Unique.Length == 0 || r.Unique[0] == '#') return;
        var icon = await IconCache.GetAsync(r.Unique);
        if (icon is not null) r.Icon = icon;
    }

    /// <summary>Rebuilds the item results from the latest item snapshot,
    /// filtered by the selected tab and the search text.</summary>
    private void RebuildResults()
    {
        Results.Clear();
        var snap = _feed.LatestItems;
        HasItems = snap is not null && snap.Stacks.Count > 0;
        if (snap is null || snap.Stacks.Count == 0)
        {
            ItemsCapturedAt = "";
            ResultSummary = "";
            return;
        }

        ItemsCapturedAt = $"{snap.Stacks.Count:N0} item stacks · captured "
            + $"{snap.CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}";

        IEnumerable<BankItemStack> rows = snap.Stacks;
        if (SelectedChip?.Filter is { } tabFilter)
            rows = rows.Where(s => string.Equals(s.TabName, tabFilter, StringComparison.OrdinalIgnoreCase));
        var term = Search.Trim();
        if (term.Length > 0)
            rows = rows.Where(s => s.ResolvedName.Contains(term, StringComparison.OrdinalIgnoreCase)
                                || s.UniqueName.Contains(term, StringComparison.OrdinalIgnoreCase));

        // The filtered list is materialized once so the full match count is known even when only
        // MaxResults rows are shown. For 1,234 matches the summary reads "1,234 matches (showing
        // first 500)".
        var filtered = rows.ToList();
        foreach (var s in filtered.Take(MaxResults))
        {
            Results.Add(new BankItemResult(
                s.ResolvedName,
                s.UniqueName,
                s.Quantity is > 0 ? "x" + s.Quantity.Value.ToString("N0") : "",
                Context(s, snap.LocationName)));
        }

        ResultSummary = filtered.Count <= MaxResults
            ? $"{filtered.Count:N0} match{(filtered.Count == 1 ? "" : "es")}"
            : $"{filtered.Count:N0} matches (showing first {MaxResults})";
        // Icon loads are fire-and-forget and run after the rows are added. A row cleared by a
        // later rebuild can still get its Icon set, but it is no longer displayed.
        if (IconCache.Enabled) foreach (var r in Results) _ = LoadIconAsync(r);
    }

    private static string Context(BankItemStack s, string location)
    {
        // Stacks without a tab name fall back to the snapshot's location name.
        var where = string.IsNullOrEmpty(s.TabName) ? location : s.TabName;
        return string.IsNullOrEmpty(s.OwnerName) ? where : $"{where} · {s.OwnerName}";
    }

    private sealed class Agg
    {
        public Agg(string name)
        {
            Name = name;
            Rows = new ObservableCollection<BankGroupRow>();
        }
        public string Name { get; }
        public ObservableCollection<BankGroupRow> Rows { get; }
        public long Value;
    }
}
