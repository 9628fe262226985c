using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels;

/// <summary>A card of bank locations sharing one group name, with its preformatted summary.</summary>
public sealed record BankLocationGroup(string Location, string Summary, ObservableCollection<BankGroupRow> Rows, string? CrestUri);

/// <summary>One location row inside a group; all texts preformatted.</summary>
public sealed record BankGroupRow(string Type, string Detail, string Items, string Value);

/// <summary>Vault tab filter chip; Filter null = all tabs.</summary>
public sealed record BankTabChip(string Label, string Count, string? Filter);

/// <summary>One item search hit; the icon arrives later from the icon cache.</summary>
public sealed partial class BankItemResult : ObservableObject
{
    public BankItemResult(string name, string unique, string qty, string context)
    {
        Name = name;
        Unique = unique;
        Qty = qty;
        Context = context;
    }

    public string Name { get; }
    public string Unique { get; }
    public string Qty { get; }
    public string Context { get; }

    [ObservableProperty] private Bitmap? _icon;
}
