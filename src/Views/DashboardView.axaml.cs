/*
 * Sets up the dashboard's two item lists in code after the XAML loads. Each attention entry
 * becomes a code-built clickable row, and the insights list lays its items out in a single-row
 * uniform grid whose column count comes from the view model. Both templates rely on bindings
 * rather than fixed values, so they follow whatever data context each item or panel receives.
 */
namespace Prilenia.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Must run before the two assignments below, since it loads the XAML and assigns the
        // AttentionList and InsightsList fields they use.
        InitializeComponent();
        // Both lambda arguments are ignored, so each call builds a fresh row, and that row's
        // bindings pick up the item as their data context.
        AttentionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAttentionItem());
        // The panel inherits the ItemsControl's data context, the DashboardViewModel, which holds
        // InsightColumns.
        InsightsList.ItemsPanel = new FuncTemplate<Panel?>(BuildInsightPanel);
    }

    /// <summary>
    /// Builds one attention row whose bindings (OpenCommand, Icon, Text, Detail) resolve against the
    /// row's own data context, so one builder serves every item.
    /// </summary>
    private static Control BuildAttentionItem()
    {
        var button = new Button();
        button[!Button.CommandProperty] = new Binding("OpenCommand");
        button.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        button.BorderThickness = new Thickness(0, 0, 0, 0);
        button.Padding = new Thickness(0, 0, 0, 0);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        // The hover style targets the ContentPresenter inside the button's template, because the
        // button's own Background is fixed to transparent; TableHoverBg is looked up dynamically,
        // so it follows resource changes.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
            }
        });

        var border = new Border();
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight");
        // Only the bottom edge is drawn, giving a divider line between consecutive rows.
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Padding = new Thickness(14, 9, 14, 9);
        button.Content = border;

        // The columns hold the icon, a fixed 12-pixel gap, the text stack taking the remaining
        // width, then the chevron.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,12,*,Auto")
        };
        border.Child = grid;

        var icon = new TextBlock();
        Grid.SetColumn(icon, 0);
        icon[!TextBlock.TextProperty] = new Binding("Icon");
        icon.FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets");
        icon.FontSize = 16;
        icon.Foreground = new ImmutableSolidColorBrush(0xFFB45309u);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var texts = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 2);
        grid.Children.Add(texts);

        var title = new TextBlock();
        title[!TextBlock.TextProperty] = new Binding("Text");
        title.FontSize = 12;
        title.FontWeight = FontWeight.SemiBold;
        title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText");
        title.FontFamily = new FontFamily("Segoe UI");
        texts.Children.Add(title);

        var detail = new TextBlock();
        detail[!TextBlock.TextProperty] = new Binding("Detail");
        detail.FontSize = 10;
        detail[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText");
        detail.FontFamily = new FontFamily("Segoe UI");
        // Hides the detail line when Detail is null or empty, so the title sits alone without a
        // blank second line.
        detail[!Visual.IsVisibleProperty] = new Binding("Detail")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        };
        texts.Children.Add(detail);

        var chevron = new TextBlock();
        Grid.SetColumn(chevron, 3);
        chevron.Text = "\uE76C";
        chevron.FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets");
        chevron.FontSize = 11;
        chevron[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText");
        chevron.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(chevron);

        return button;
    }

    /// <summary>
    /// Rows is fixed at 1, so every insight shares one row; for example, with InsightColumns at 3
    /// and three items, each item takes a third of the width.
    /// </summary>
    private static Panel BuildInsightPanel()
    {
        var panel = new UniformGrid();
        panel[!UniformGrid.ColumnsProperty] = new Binding("InsightColumns");
        panel.Rows = 1;
        return panel;
    }
}
