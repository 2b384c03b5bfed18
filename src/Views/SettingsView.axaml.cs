/*
 * Avalonia user-control code-behind whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prilenia.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Builds the control tree from markup before the view is used.
        InitializeComponent();
    }
}
