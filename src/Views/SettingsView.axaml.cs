/*
 * An Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Without this call, the control shows none of the XAML content.
        InitializeComponent();
    }
}
