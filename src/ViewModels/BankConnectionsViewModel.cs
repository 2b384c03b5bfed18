using CommunityToolkit.Mvvm.ComponentModel;
using Prilenia.Data;

namespace Prilenia.UI.ViewModels;

public partial class BankConnectionsViewModel(AppDbContext db) : ObservableObject
{
    /// <summary>Set by the view: opens a file picker and returns the chosen path, or null.</summary>
    public Func<string[], Task<string?>>? PickFileAsync { get; set; } // SKELETON
}
