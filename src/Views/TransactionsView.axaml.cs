/*
 * Defines a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class TransactionsView : UserControl
{
    /// <summary>
    /// Without InitializeComponent, the markup is never loaded and the control stays empty.
    /// </summary>
    public TransactionsView() => InitializeComponent();
}
