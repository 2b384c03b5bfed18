using Avalonia.Controls;
using Avalonia.Input;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
        // Tunnel routing lets Escape reach this panel before a focused child such as a button
        // consumes it.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is HelpViewModel vm)
            { vm.CloseCommand.Execute(null); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Grabs focus once the overlay shows the panel, so key events route here without a click;
        // on attach it may not be showing yet. Requires Focusable, set below.
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => Focus());
        Focusable = true;
    }
}
