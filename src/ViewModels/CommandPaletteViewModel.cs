using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;

namespace Prilenia.UI.ViewModels;

public partial class CommandPaletteViewModel(IDbContextFactory<AppDbContext> dbFactory, Action<string> navigate,
    Action addTransaction, Action syncBanks, Func<Task> showLicence) : ObservableObject
{
    public Action? CloseRequested { get; set; }

    public Task PopulateAsync() => Task.CompletedTask; // SKELETON
}
