/*
 * Supplies static Avalonia templates shared by every settings view: a font list item showing the
 * bound item's Name, a wrapping panel for color swatches, and an 18-pixel clickable swatch whose
 * background and tag both come from the item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Prilenia.UI.Views;

public partial class SettingsView : UserControl
{
    private static readonly IDataTemplate FontItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI")
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    });

    private static readonly ITemplate<Panel?> SwatchPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ColorSwatchTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // A binding with no path targets the data context itself, so each swatch item serves as
        // both its fill and its Tag.
        swatch.Bind(Border.BackgroundProperty, new Binding());
        swatch.Bind(Control.TagProperty, new Binding());

        var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
        // While hovered, the swatch drops to 70% opacity, and it returns to full opacity when the
        // pointer leaves.
        hoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
        swatch.Styles.Add(hoverStyle);

        return swatch;
    });
}
