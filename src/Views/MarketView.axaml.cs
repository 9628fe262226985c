using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class MarketView : UserControl
{
    /// <summary>
    /// Loads the markup; its bindings expect a MarketViewModel DataContext.
    /// </summary>
    public MarketView() => InitializeComponent();
}
