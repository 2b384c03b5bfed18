/*
 * Avalonia user control whose constructor only builds the interface from its paired markup.
 */
using Avalonia.Controls;

namespace Prilenia.UI.Views
{
    public partial class DebtPayoffView : UserControl
    {
        public DebtPayoffView()
        {
            InitializeComponent();
        }
    }
}
