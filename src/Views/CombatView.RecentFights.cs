/*
 * Builds the visual row shown for each recorded fight, entirely in code. The template ignores its
 * arguments and builds a fresh, data-free row each time. Every displayed value comes from bindings
 * resolved against the fight item the list sets as the row's DataContext. The save button instead
 * takes its command from the nearest enclosing UserControl and passes the row's item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VeldeRo.App.Views;

public partial class CombatView : UserControl
{
    // One row of the recorded-fights list: time, duration, total, top contributor, an editable name and a save button.
    internal static readonly IDataTemplate RecentFightRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildRecentFightRowItem());

    private static Control BuildRecentFightRowItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7),
        };
        // The brush is looked up by resource key as an observable, so the line follows later
        // changes to the "Line" resource value.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));

        // Only the top-contributor column is star-sized, so it absorbs width changes and needs the ellipsis
        // below.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("82,74,90,*,180,70") };
        // The fixed columns total 82+74+90+180+70 = 496, plus 20 of horizontal padding, so a row
        // narrower than 516 leaves the top-contributor column no width.
        border.Child = grid;

        var time = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        time.Classes.Add("mono");
        time.Classes.Add("dim");
        Grid.SetColumn(time, 0);
        time.Bind(TextBlock.TextProperty, new Binding("Started"));
        grid.Children.Add(time);

        var duration = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        duration.Classes.Add("mono");
        duration.Classes.Add("dim");
        Grid.SetColumn(duration, 1);
        duration.Bind(TextBlock.TextProperty, new Binding("Duration"));
        grid.Children.Add(duration);

        // Right alignment in a mono font keeps the damage digits lined up from row to row.
        var total = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        total.Classes.Add("mono");
        Grid.SetColumn(total, 2);
        total.Bind(TextBlock.TextProperty, new Binding("TotalDamage"));
        grid.Children.Add(total);

        var topContributor = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(topContributor, 3);
        topContributor.Bind(TextBlock.TextProperty, new Binding("TopContributor"));
        grid.Children.Add(topContributor);

        var nameBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(nameBox, 4);
        // The TextBox binds two-way by default, so typing writes to Label.
        nameBox.Bind(TextBox.TextProperty, new Binding("Label"));
        grid.Children.Add(nameBox);

        var save = new Button
        {
            Content = "Save",
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        save.Classes.Add("primary");
        Grid.SetColumn(save, 5);
        // This binding's source is the nearest UserControl found walking up from the button, not
        // the row's DataContext, so the command comes from that control's DataContext.
        save.Bind(Button.CommandProperty, new Binding("DataContext.SaveFightNameCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A path-less binding passes the row's own DataContext, the fight item with its edited
        // Label, as the command parameter.
        save.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(save);

        return border;
    }
}
