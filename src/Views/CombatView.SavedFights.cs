/*
 * Builds in code the row shown for each saved fight: a bordered six-column grid whose label, date,
 * duration and zone cells bind to the row's own data item. Its Share and remove buttons instead
 * bind to commands on the enclosing user control's view model and pass the row's Id.
 * ViewModelBinding supplies that ancestor lookup, because a row's DataContext is the fight item,
 * not the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VeldeRo.App.Views
{
    public partial class CombatView : UserControl
    {
        private static Control BuildSavedFightRowItem()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 8, 18, 8),
            };
            // Binding to the resource observable rather than reading "Line" once lets the
            // separator colour follow later changes to that resource, such as a theme switch.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,96,74,140,64,44"),
            };
            border.Child = grid;

            var label = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(label, 0);
            // TextBox text binds two-way by default, so edits write back to the item's Label.
            label.Bind(TextBox.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var date = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            date.Classes.Add("mono");
            date.Classes.Add("dim");
            Grid.SetColumn(date, 1);
            date.Bind(TextBlock.TextProperty, new Binding("Date"));
            grid.Children.Add(date);

            var duration = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            duration.Classes.Add("mono");
            duration.Classes.Add("dim");
            Grid.SetColumn(duration, 2);
            duration.Bind(TextBlock.TextProperty, new Binding("Duration"));
            grid.Children.Add(duration);

            var zone = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            zone.Classes.Add("dim");
            Grid.SetColumn(zone, 3);
            zone.Bind(TextBlock.TextProperty, new Binding("Zone"));
            grid.Children.Add(zone);

            var share = new Button
            {
                Content = "Share",
                Padding = new Thickness(8, 3, 8, 3),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(share, 4);
            share.Bind(Button.CommandProperty, ViewModelBinding("ShareCommand"));
            // Both buttons share one command on the view model, so the Id tells it which fight to
            // act on.
            share.Bind(Button.CommandParameterProperty, new Binding("Id"));
            grid.Children.Add(share);

            var remove = new Button
            {
                Content = "✕",
                Padding = new Thickness(8, 3, 8, 3),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(remove, 5);
            remove.Bind(Button.CommandProperty, ViewModelBinding("RemoveCommand"));
            remove.Bind(Button.CommandParameterProperty, new Binding("Id"));
            grid.Children.Add(remove);

            return border;
        }

        private static Binding ViewModelBinding(string path)
        {
            // The nearest UserControl ancestor is used, so nesting the row inside another
            // UserControl would resolve against that control's DataContext instead.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            };
        }
    }
}
