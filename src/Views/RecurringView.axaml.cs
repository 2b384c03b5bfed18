/*
 * Avalonia user control whose constructor only runs InitializeComponent to build its
 * markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prilenia.UI.Views
{
    public partial class RecurringView : UserControl
    {
        public RecurringView()
        {
            InitializeComponent();
        }
    }
}
