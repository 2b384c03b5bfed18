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
        // Grabs focus on attach so key events route here without a click; requires Focusable, set
        // below.
        AttachedToVisualTree += (_, _) => Focus();
        Focusable = true;
    }
}
