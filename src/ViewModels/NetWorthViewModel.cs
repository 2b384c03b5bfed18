using CommunityToolkit.Mvvm.ComponentModel;
using Prilenia.Data;

namespace Prilenia.UI.ViewModels;

public partial class NetWorthViewModel(AppDbContext db) : ObservableObject
{
    public static event Action? AssetsChanged;
    public static void NotifyAssetsChanged() => AssetsChanged?.Invoke();

    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }

    public Task LoadAsync() => Task.CompletedTask; // SKELETON
}
