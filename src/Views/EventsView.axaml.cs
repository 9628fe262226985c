/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        // Without this call, the control shows none of its markup content.
        InitializeComponent();
    }
}
