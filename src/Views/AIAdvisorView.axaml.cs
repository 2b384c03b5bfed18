/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prilenia.UI.Views;

public partial class AIAdvisorView : UserControl
{
    public AIAdvisorView()
    {
        InitializeComponent();
    }
}
