using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class CommandPaletteView : UserControl
{
    public CommandPaletteView()
    {
        InitializeComponent();
        // Tunnel routing sees Esc and Enter before the query box handles them.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not CommandPaletteViewModel vm) return;
            if (e.Key == Key.Escape) { vm.CloseCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.Enter) { vm.RunFirstCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        // Focus is set once the overlay has shown the palette; on attach the box can't take it yet.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => QueryBox.Focus());
    }
}
