/*
 * Represents one editable split line: a category picked by index from a shared list, an amount and
 * notes, with change notification plus a dedicated event for amount changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilenia.Data.Models;

namespace Prilenia.UI.ViewModels;

public partial class SplitItemRow : ObservableObject
{
    public SplitItemRow(ObservableCollection<Category> categories)
    {
        Categories = categories;
    }

    public ObservableCollection<Category> Categories { get; }

    [ObservableProperty]
    private int _selectedCategoryIndex;

    public int? PersistedId { get; set; }

    /// <summary>
    /// An index outside the list, such as -1, or a category whose Id is 0, gives null.
    /// </summary>
    public int? SelectedCategoryId
        => SelectedCategoryIndex >= 0 && SelectedCategoryIndex < Categories.Count
            ? Categories[SelectedCategoryIndex].Id is var id && id != 0 ? id : null
            : null;

    [ObservableProperty]
    private decimal _amount;

    public event EventHandler? AmountChanged;
    /// <summary>
    /// Runs from the generated Amount setter only when the value actually changes.
    /// </summary>
    partial void OnAmountChanged(decimal value) => AmountChanged?.Invoke(this, EventArgs.Empty);

    [ObservableProperty]
    private string _notes = string.Empty;
}
