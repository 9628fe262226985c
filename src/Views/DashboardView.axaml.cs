using Avalonia.Controls;

namespace VeldeRo.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();

        // Responsive grid: KPIs go 4-up on wide windows and wrap 2-wide/1-up on
        // narrower ones; WrapPanel items are sized explicitly from the viewport width.
        EffectiveViewportChanged += (_, _) => Relayout();
    }

    private void Relayout()
    {
        double w = KpiWrap.Bounds.Width;
        // Unmeasured panels report zero width; skipping them keeps items from getting zero width.
        if (w > 1)
        {
            // Example: 900 wide gives four items of 225; 600 gives two of 300.
            int cols = w >= 820 ? 4 : w >= 520 ? 2 : 1;
            KpiWrap.ItemWidth = w / cols;
        }
        double p = PanelWrap.Bounds.Width;
        if (p > 1) PanelWrap.ItemWidth = p >= 980 ? p / 2 : p;
    }
}
