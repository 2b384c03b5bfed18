using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prilenia.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false skips loading the XAML layout, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
