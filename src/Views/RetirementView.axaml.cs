/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace Prilenia.UI.Views;
public partial class RetirementView : Avalonia.Controls.UserControl
{
    public RetirementView()
    {
        InitializeComponent();
    }
}
