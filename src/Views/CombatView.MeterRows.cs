/*
 * Builds the combat meter's fighter rows and their nested spell rows in code, with every binding
 * resolved by property name against the row's DataContext. BuildMeterRowItem lays out a grid of
 * rank and name, figure cells and a share bar. Beneath the grid it stacks a spell list whose
 * visibility follows IsExpanded, and a pointer press on the row flips that flag. BuildSpellRow is
 * the item template for that list. NumberCell and SetResource are shared helpers for right-aligned
 * figure cells and for brushes taken from theme resources.
 */
using VeldeRo.App.Services;
using VeldeRo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace VeldeRo.App.Views;

/// <summary>
/// Combat meter rows: figure columns and the expandable spell list.
/// </summary>
public partial class CombatView : UserControl
{
    /// <summary>
    /// One row per fighter: rank, name, figure columns, share bar and expandable spell list.
    /// </summary>
    private static Control BuildMeterRowItem()
    {
        // The column indices set below must match this definition: 0 holds the name cell, 1–3 the
        // damage figures, 4 the share bar and 5–7 the heal and taken figures; the star column
        // absorbs whatever width the fixed columns leave.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,74,66,44,118,66,58,66") };

        var rank = new TextBlock { FontSize = 11.5, Width = 16, VerticalAlignment = VerticalAlignment.Center };
        rank.Classes.Add("mono");
        rank.Classes.Add("dim");
        rank.Bind(TextBlock.TextProperty, new Binding("Rank"));

        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // BindClass adds the "accent2" class only while IsSelf is true, so the fighter's own name
        // stands out.
        name.BindClass("accent2", new Binding("IsSelf"), null);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var nameCell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(nameCell, 0);
        nameCell.Children.Add(rank);
        nameCell.Children.Add(name);
        columns.Children.Add(nameCell);

        columns.Children.Add(NumberCell(1, "Damage", 12.5, false));
        columns.Children.Add(NumberCell(2, "Dps", 12.5, true));
        columns.Children.Add(NumberCell(3, "SharePct", 11.5, true));

        var fill = new Border
        {
            Height = 9,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1)
        };
        SetResource(fill, Border.BackgroundProperty, "PrimaryBtnBg");
        SetResource(fill, Border.BorderBrushProperty, "AccentLine40");
        // The fill is left-aligned inside a track of fixed width BarTrackPx, so BarWidth grows it
        // from the left edge instead of centering it.
        fill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));

        var bar = new Border
        {
            Height = 9,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(8, 0, 4, 0),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = MeterRowVm.BarTrackPx,
            VerticalAlignment = VerticalAlignment.Center,
            Child = fill
        };
        SetResource(bar, Border.BackgroundProperty, "Bg2");
        SetResource(bar, Border.BorderBrushProperty, "Line2");
        Grid.SetColumn(bar, 4);
        columns.Children.Add(bar);

        columns.Children.Add(NumberCell(5, "Heal", 12.5, false));
        columns.Children.Add(NumberCell(6, "Hps", 12.5, true));
        columns.Children.Add(NumberCell(7, "Taken", 12.5, true));

        // FuncDataTemplate builds a fresh spell row for each SpellRowVm item, because controls
        // cannot be shared between items.
        var spells = new ItemsControl
        {
            Margin = new Thickness(16, 1, 0, 1),
            ItemTemplate = new FuncDataTemplate<SpellRowVm>((_, _) => BuildSpellRow())
        };
        spells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Spells"));
        // A hidden ItemsControl takes no layout space, so a collapsed row shows only its figure
        // columns.
        spells.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var content = new StackPanel { Spacing = 5 };
        content.Children.Add(columns);
        content.Children.Add(spells);

        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7),
            Child = content
        };
        // The bottom-only border draws a separator between rows. The click handler below skips
        // rows without spells, so those rows never expand onto an empty list.
        SetResource(row, Border.BorderBrushProperty, "Line");
        // A click on the row opens or closes its spell list.
        row.PointerPressed += (_, _) => { if (row.DataContext is MeterRowVm vm && vm.HasSpells) vm.IsExpanded = !vm.IsExpanded; };
        return row;
    }

    /// <summary>One spell under an actor: icon · name · value · ticks · % of the actor; heals take the "good" colour.</summary>
    private static Control BuildSpellRow()
    {
        // The icon stays in column 0 by default. The name fills the star column, and value, ticks
        // and percent take columns 2–4.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*,74,44,58") };
        var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        grid.Children.Add(icon);
        var name = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Classes.Add("dim");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var value = NumberCell(2, "Value", 11.5, false);
        value.BindClass("good", new Binding("IsHeal"), null);
        grid.Children.Add(value);
        grid.Children.Add(NumberCell(3, "Ticks", 11.5, true));
        grid.Children.Add(NumberCell(4, "Pct", 11.5, true));
        return grid;
    }

    /// <summary>
    /// Makes a right-aligned monospace text cell bound to path and placed in the given grid column;
    /// dim adds the muted style class.
    /// </summary>
    private static TextBlock NumberCell(int column, string path, double fontSize, bool dim)
    {
        var cell = new TextBlock { FontSize = fontSize, TextAlignment = TextAlignment.Right };
        cell.Classes.Add("mono");
        if (dim)
            cell.Classes.Add("dim");
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Binding to GetResourceObservable, rather than reading the resource once, lets the brush
    /// update when the resource value changes, for example on a theme switch.
    /// </summary>
    private static void SetResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
