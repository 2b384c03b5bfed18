/*
 * Avalonia user control whose constructor builds its content from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prilenia.UI.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        // Without this call the control shows none of its markup-defined content.
        InitializeComponent();
    }
}
