using System.Text.Json;
using VeldeRo.PhotonWire;

namespace VeldeRo.App.Services;

/// <summary>One item stack seen in a bank container. UniqueName "#&lt;index&gt;" = item index not resolved.</summary>
public sealed record BankItemStack(string UniqueName, string ResolvedName, long? Quantity, string? TabName, string? OwnerName);

/// <summary>One vault tab of an items capture.</summary>
public sealed record BankItemTab(string DisplayName, long ItemCount);

/// <summary>The items of the bank last opened: its tabs and every stack in them.</summary>
public sealed record BankItemsSnapshot(DateTime CapturedAtUtc, string LocationName, IReadOnlyList<BankItemTab> Tabs, IReadOnlyList<BankItemStack> Stacks);

/// <summary>
/// Bank feed. An <c>AssetOverview</c> response (key 0 capture time in UTC ticks; keys 2-8 parallel
/// arrays: 2 location id, 3 location type, 4 item count, 5 value ×10⁴, 6 owner, 7 location name,
/// 8 tab) becomes <see cref="Latest"/>; a <c>BankVaultContents</c> response, the items of an opened
/// bank or vault (see DecodeItems), becomes <see cref="LatestItems"/>; a wallet balance event (×10⁴,
/// see WalletBalance) becomes <see cref="Liquid"/>. With persist on, all three are loaded from and
/// written to bank.json, bank-items.json and wallet.json.
/// </summary>
public sealed class AssetOverviewFeed
{
    private const long Wire = 10_000;
    private readonly bool _persist;
    private DateTime? _pushedAtUtc;

    public AssetOverviewFeed(bool persist = true)
    {
        _persist = persist;
        if (!persist) return;
        Latest = Read<BankSnapshot>(AppPaths.Bank);
        LatestItems = Read<BankItemsSnapshot>(AppPaths.BankItems);
        Liquid = Read<WalletSilver>(AppPaths.Wallet);
        _pushedAtUtc = Latest?.CapturedAtUtc; // a stored snapshot was pushed (or offered) already
    }

    public bool Enabled { get; set; } = true;
    public BankSnapshot? Latest { get; private set; }
    public BankItemsSnapshot? LatestItems { get; private set; }
    public WalletSilver? Liquid { get; private set; }
    public int UnparsedCount { get; private set; }
    public event Action? Changed;

    /// <summary>True while <see cref="Latest"/> holds a capture that has not been pushed.</summary>
    public bool HasUnpushed => Latest is not null && Latest.CapturedAtUtc != _pushedAtUtc;

    public void OnPacketBatch(IReadOnlyList<CapturedPacket> batch)
    {
        if (!Enabled) return;
        var changed = false;
        foreach (var p in batch)
        {
            if (p.Kind == "RESPONSE" && p.Name == "AssetOverview")
            {
                if (Decode(p.Parameters) is { } snap) { Latest = snap; Save(AppPaths.Bank, snap); changed = true; }
                else UnparsedCount++;
            }
            else if (p.Kind == "RESPONSE" && p.Name == "BankVaultContents")
            {
                if (DecodeItems(p.Parameters, p.Utc) is { } items) { LatestItems = items; Save(AppPaths.BankItems, items); changed = true; }
                else UnparsedCount++;
            }
            else if (p.Kind == "EVENT" && WalletBalance(p) is { } raw && raw >= 0)
            {
                if (Liquid is not null && Liquid.CapturedAtUtc > p.Utc) continue;
                Liquid = new WalletSilver(raw / Wire, p.Utc);
                Save(AppPaths.Wallet, Liquid);
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    // The balance (x 10^4) comes as key 1 of a balance message or an AddSilver push, or as element 1
    // of the key-0 array of a "silver message received" push.
    static long? WalletBalance(CapturedPacket p) => p.Name switch
    {
        "UpdateMoney" or "AddSilver" => p.Parameters.GetValueOrDefault(1).ObjectToLong(),
        "SilverMessageReceived" => p.Parameters.GetValueOrDefault(0) is Array { Length: > 1 } a ? a.GetValue(1).ObjectToLong() : null,
        _ => null,
    };

    /// <summary>Null when key 0 or a required array (2-5) is missing; rows stop at the shortest required array.</summary>
    internal static BankSnapshot? Decode(Dictionary<byte, object> p)
    {
        if (p.GetValueOrDefault(0).ObjectToLong() is not { } ticks || ticks < 0 || ticks > DateTime.MaxValue.Ticks) return null;
        if (p.GetValueOrDefault(2) is not Array ids || p.GetValueOrDefault(3) is not Array types
            || p.GetValueOrDefault(4) is not Array counts || p.GetValueOrDefault(5) is not Array values) return null;
        var owners = p.GetValueOrDefault(6) as string[] ?? [];
        var names = p.GetValueOrDefault(7) as string[] ?? [];
        var tabs = p.GetValueOrDefault(8) as string[] ?? [];
        var n = new[] { ids.Length, types.Length, counts.Length, values.Length }.Min();
        var rows = new List<BankLocationRow>(n);
        for (var i = 0; i < n; i++)
        {
            var id = IdText(ids.GetValue(i));
            var name = LocationName(i < names.Length ? names[i] : null, id);
            rows.Add(new BankLocationRow(id, name, (int)(types.GetValue(i).ObjectToLong() ?? 0),
                counts.GetValue(i).ObjectToLong() ?? 0, (values.GetValue(i).ObjectToLong() ?? 0) / Wire,
                i < owners.Length ? owners[i] ?? "" : "", i < tabs.Length ? tabs[i] ?? "" : ""));
        }
        return new BankSnapshot(new DateTime(ticks, DateTimeKind.Utc), rows.Sum(r => r.EstimatedValueSilver), rows);
    }

    /// <summary>
    /// The items of an opened bank or vault: key 0 location id, 1 location name (optional), 2 tab
    /// names; keys 3-8 parallel arrays, one entry a stack: 3 tab (index into key 2), 4 item index,
    /// 5 item unique name ("" = not resolved, shown as "#&lt;index&gt;"), 6 item display name, 7
    /// quantity, 8 owner. Null when key 2 or a required array (3, 4, 7) is missing; stacks stop at
    /// the shortest required array. A tab counts its stacks.
    /// </summary>
    internal static BankItemsSnapshot? DecodeItems(Dictionary<byte, object> p, DateTime utc)
    {
        if (p.GetValueOrDefault(2) is not string[] tabNames || p.GetValueOrDefault(3) is not Array tabOf
            || p.GetValueOrDefault(4) is not Array indexes || p.GetValueOrDefault(7) is not Array quantities) return null;
        var uniques = p.GetValueOrDefault(5) as string[] ?? [];
        var names = p.GetValueOrDefault(6) as string[] ?? [];
        var owners = p.GetValueOrDefault(8) as string[] ?? [];
        var id = IdText(p.GetValueOrDefault(0));
        var location = LocationName(p.GetValueOrDefault(1) as string, id);
        var n = new[] { tabOf.Length, indexes.Length, quantities.Length }.Min();
        var stacks = new List<BankItemStack>(n);
        for (var i = 0; i < n; i++)
        {
            var tab = tabOf.GetValue(i).ObjectToLong() is { } t && t >= 0 && t < tabNames.Length ? tabNames[t] : null;
            var unique = i < uniques.Length && uniques[i] is { Length: > 0 } u ? u : "#" + indexes.GetValue(i).ObjectToLong();
            stacks.Add(new BankItemStack(unique, i < names.Length && names[i] is { Length: > 0 } dn ? dn : unique,
                quantities.GetValue(i).ObjectToLong(), tab, i < owners.Length && owners[i] is { Length: > 0 } o ? o : null));
        }
        var tabs = tabNames.Select(t => new BankItemTab(t, stacks.Count(st => st.TabName == t))).ToList();
        return new BankItemsSnapshot(utc, location, tabs, stacks);
    }

    // A location id comes as a string or a number.
    static string IdText(object? v) => v is string s ? s : v.ObjectToLong()?.ToString() ?? "";

    // The name the packet gives, else the one ClusterNameMap resolves for the id, else the id.
    static string LocationName(string? given, string id) =>
        given is { Length: > 0 } ? given : ClusterNameMap.Shared.TryResolve(id, out var resolved) ? resolved : id;

    /// <summary>The /bank/sync body for <see cref="Latest"/>; null when there is none.</summary>
    public BankSyncPayload? BuildPush(bool optIn)
    {
        if (Latest is not { } s) return null;
        var islands = s.Rows.Where(r => r.LocationType == 3).Sum(r => r.EstimatedValueSilver);
        return new BankSyncPayload(new DateTimeOffset(s.CapturedAtUtc, TimeSpan.Zero), s.TotalSilver, s.TotalSilver - islands, islands,
            Liquid?.Silver, optIn,
            s.Rows.Select(r => new BankLocationDto(r.LocationId, r.LocationName, r.LocationType, r.ItemCount,
                r.EstimatedValueSilver, r.OwnerName.Length > 0 ? r.OwnerName : null, r.Tab)).ToList());
    }

    /// <summary>Marks the snapshot a push was built from as sent.</summary>
    public void MarkPushed(BankSyncPayload pushed) => _pushedAtUtc = pushed.CapturedAt.UtcDateTime;

    private static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    private void Save<T>(string path, T value)
    {
        if (!_persist) return;
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
