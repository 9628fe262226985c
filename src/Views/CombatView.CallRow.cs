/*
 * Creates in code the control tree for one combat-table row: a five-column grid whose cells bind
 * by property name to the data context the row inherits once placed. Each call returns a new grid
 * that is not yet attached, so the caller decides where it goes and which item it shows.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace VeldeRo.App.Views;

public partial class CombatView : UserControl
{
    /// <summary>
    /// Builds one row of the combat table: glyph, description, duration,
    /// tokens and status columns.
    /// </summary>
    private Control BuildCallRow()
    {
        // Column widths are 22, remaining space, 80, 44 and 46 pixels, so only the description
        // column stretches or shrinks with the row's width.
        var grid = new Grid
        {
            Margin = new Avalonia.Thickness(0, 2, 0, 0),
            ColumnDefinitions = new ColumnDefinitions(
                "22,*,80,44,46"),
        };

        // 0: glyph.
        var glyphPanel = new Panel
        {
            Width = 18, Height = 18,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Grid.SetColumn(glyphPanel, 0);
        // The border is added before the image so the image is drawn on top of it. A resource that
        // is missing or not a brush gives null here.
        glyphPanel.Children.Add(new Border
        {
            Background = this.FindResource("Surf2") as Avalonia.Media.IBrush,
            BorderBrush = this.FindResource("Line") as Avalonia.Media.IBrush,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
        });
        // The one-pixel margin keeps the bound image inside the border's one-pixel outline.
        glyphPanel.Children.Add(new Image
        {
            [!Image.SourceProperty] = new Binding("GlyphLeaf"),
            Margin = new Avalonia.Thickness(1),
        });
        grid.Children.Add(glyphPanel);

        // 1: description.
        var desc = new TextBlock
        {
            Classes = { "dim" },
            FontSize = 11.5,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(6, 0, 8, 0),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("GlyphDim")
        };
        // Ellipsis trimming matters because this star-sized column is the one that narrows when
        // space runs out.
        Grid.SetColumn(desc, 1);
        grid.Children.Add(desc);

        // 2: duration.
        var dur = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 11.5,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 10, 0),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("GlyphDuration")
        };
        // The ten-pixel right margin keeps right-aligned text from touching the next column.
        Grid.SetColumn(dur, 2);
        grid.Children.Add(dur);

        // 3: tokens.
        var tok = new TextBlock
        {
            Classes = { "mono", "dim" },
            FontSize = 11,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 10, 0),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("GlyphTokens")
        };
        Grid.SetColumn(tok, 3);
        grid.Children.Add(tok);

        // 4: status glyph.
        var stat = new TextBlock
        {
            Classes = { "mono", "dim" },
            FontSize = 11,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("GlyphStatus")
        };
        // Unlike the other right-aligned cells, this one has no margin, so its text sits against
        // the row's right edge.
        Grid.SetColumn(stat, 4);
        grid.Children.Add(stat);

        return grid;
    }
}
