/*
 * Builds in code the visual for one table row: a Border with a bottom line, holding a seven-column
 * Grid whose text cells bind by property name to the row's data context. The first column shows
 * Name, with the "accent2" class applied while IsTotal is true; AddValueCell adds the six
 * right-aligned monospace value cells, dimming the DPS ones.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace VeldeRo.App.Views
{
    public partial class CombatView : UserControl
    {
        private static Control BuildDiffRowItem()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 7, 10, 7)
            };
            // The border brush follows the "Line" resource through an observable, so it updates if
            // that resource changes.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));

            // The name column takes the leftover width, while the fixed pixel widths keep value
            // columns aligned across rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,80,66,80,66,78,66")
            };

            var name = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.BindClass("accent2", new Binding("IsTotal"), null);
            grid.Children.Add(name);

            AddValueCell(grid, 1, "DamageA", false);
            AddValueCell(grid, 2, "DpsA", true);
            AddValueCell(grid, 3, "DamageB", false);
            AddValueCell(grid, 4, "DpsB", true);
            AddValueCell(grid, 5, "DeltaDamage", false);
            AddValueCell(grid, 6, "DeltaDps", true);

            row.Child = grid;
            return row;
        }

        private static void AddValueCell(Grid grid, int column, string path, bool dim)
        {
            var cell = new TextBlock
            {
                FontSize = 12.5,
                TextAlignment = TextAlignment.Right
            };
            cell.Classes.Add("mono");
            if (dim)
            {
                cell.Classes.Add("dim");
            }
            Grid.SetColumn(cell, column);
            // The binding has no explicit source, so it resolves against the row's inherited
            // DataContext.
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            grid.Children.Add(cell);
        }
    }
}
