using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;

namespace Prilenia.UI.ViewModels;

/// <summary>One entry of the palette: its label, what kind it is (Page, Action, Account) and what it does.</summary>
public record PaletteItem(string Label, string Kind, Func<Task> Run);

public partial class CommandPaletteViewModel(IDbContextFactory<AppDbContext> dbFactory, Action<string> navigate,
    Action addTransaction, Action syncBanks, Func<Task> showLicence) : ObservableObject
{
    // Routes and titles as MainWindowViewModel's NavigateTo and PageTitle have them.
    private static readonly (string Route, string Label)[] Pages =
    [
        ("dashboard", "Dashboard"), ("accounts", "Accounts"), ("transactions", "Transactions"),
        ("recurring", "Recurring Transactions"), ("networth", "Net Worth"), ("budgets", "Budgets"),
        ("cashflow", "Cash Flow"), ("bills", "Bill Calendar"), ("goals", "Goals"),
        ("debt", "Debt Payoff Planner"), ("retirement", "Retirement Planner"), ("reports", "Reports"),
        ("advisor", "Finance Advisor"), ("planner", "Finance Planner"),
        ("banksync", "Bank Connections & Sync"), ("settings", "Settings"),
    ];

    private readonly List<PaletteItem> _all = [];

    public Action? CloseRequested { get; set; }

    /// <summary>The items whose label contains the query.</summary>
    public ObservableCollection<PaletteItem> Items { get; } = [];

    [ObservableProperty] private string _query = string.Empty;

    partial void OnQueryChanged(string value) => Filter();

    public async Task PopulateAsync()
    {
        _all.Clear();
        foreach (var (route, label) in Pages)
            _all.Add(new(label, "Page", () => { navigate(route); return Task.CompletedTask; }));
        _all.Add(new("Add transaction", "Action", () => { addTransaction(); return Task.CompletedTask; }));
        _all.Add(new("Sync all banks", "Action", () => { syncBanks(); return Task.CompletedTask; }));
        _all.Add(new("Licence", "Action", showLicence));
        // Pages and actions show at once; accounts follow when the database answers.
        Filter();

        await using var db = await dbFactory.CreateDbContextAsync();
        var accounts = await db.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name).Select(a => a.Name).ToListAsync();
        foreach (var name in accounts)
            _all.Add(new(name, "Account", () => { navigate("accounts"); return Task.CompletedTask; }));
        Filter();
    }

    private void Filter()
    {
        Items.Clear();
        foreach (var item in _all.Where(i => i.Label.Contains(Query.Trim(), StringComparison.OrdinalIgnoreCase)))
            Items.Add(item);
    }

    // The palette closes first, so an action that shows its own overlay (Add transaction) is not
    // hidden by the close.
    [RelayCommand]
    private Task Run(PaletteItem item)
    {
        CloseRequested?.Invoke();
        return item.Run();
    }

    [RelayCommand]
    private Task RunFirst() => Items.Count > 0 ? Run(Items[0]) : Task.CompletedTask;

    [RelayCommand] private void Close() => CloseRequested?.Invoke();
}
