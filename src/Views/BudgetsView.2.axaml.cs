using Avalonia.Controls;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views
{
    public partial class BudgetsView : UserControl
    {
        /// <summary>
        /// Loads the controls declared in the paired BudgetsView.axaml markup.
        /// </summary>
        public BudgetsView() => InitializeComponent();
    }
}
