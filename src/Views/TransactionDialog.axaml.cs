using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Prilenia.Data.Models;

namespace Prilenia.UI.Views
{
    public partial class TransactionDialog : UserControl
    {
        public TransactionDialog()
        {
            InitializeComponent();

            // Hook into the combobox after the visual tree is ready
            AttachedToVisualTree += (_, _) =>
            {
                // Returns null when no control has that name, and then no cycling is wired up.
                var combo = this.FindControl<ComboBox>("CategoryBox");
                if (combo is not null)
                    combo.KeyDown += OnCategoryKeyDown;
            };
        }

        /// <summary>
        /// Intercepts letter and number keypresses on the category ComboBox
        /// and jumps to the first item starting with that character — cycling
        /// through matches when repeated.
        /// </summary>
        void OnCategoryKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ComboBox combo || combo.ItemsSource is null)
                return;

            // Map the key to a single lowercase char we can match against
            char ch;
            if (e.Key >= Avalonia.Input.Key.A && e.Key <= Avalonia.Input.Key.Z)
                ch = (char)('a' + (e.Key - Avalonia.Input.Key.A));
            else if (e.Key >= Avalonia.Input.Key.D0 && e.Key <= Avalonia.Input.Key.D9)
                ch = (char)('0' + (e.Key - Avalonia.Input.Key.D0));
            else
                return; // let other keys (arrows, Enter, Escape etc.) work normally

            // Cast assumes every item is a Category; any other item type throws here.
            var items = combo.ItemsSource.Cast<Category>().ToList();
            if (items.Count == 0) return;

            // Start searching from the item AFTER the current selection so
            // repeated presses cycle through all matches
            int start = combo.SelectedIndex + 1;

            for (int i = 0; i < items.Count; i++)
            {
                // Wrap around so a search starting past the end continues from the top. With 5
                // items and index 3 selected, start is 4 and the order is 4, 0, 1, 2, 3, so the
                // current item is checked last.
                int idx = (start + i) % items.Count;
                if (items[idx].Name.StartsWith(ch.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = idx;
                    // Mark handled only on a match, so a key with no matching category falls
                    // through to the default ComboBox handling.
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
