/*
 * Avalonia user control whose content comes entirely from its XAML markup, with no added logic.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views
{
    public partial class LinkView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads that markup; without this call the control would show nothing.
        /// </summary>
        public LinkView() => InitializeComponent();
    }
}
