using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilenia.Data;

namespace Prilenia.UI.ViewModels;

public partial class TransactionsViewModel(AppDbContext db) : ObservableObject
{
    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }

    [ObservableProperty] private bool _showOnlyNeedsReview;

    [RelayCommand] private void AddTransaction() { } // SKELETON
}
