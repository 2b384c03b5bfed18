namespace Prilenia.UI.Views;
public class RetirementView : Avalonia.Controls.UserControl
{
    public RetirementView()
    {
        // Loads the compiled layout; without it the view stays empty.
        InitializeComponent(true);
    }
    /// <summary>
    /// Passing false skips loading and leaves the control without content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
