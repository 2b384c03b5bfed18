/*
 * Backs the bank connections page. LoadAsync fills the connection list and the active-account
 * list, AddConnectionAsync saves a new connection from the add form, and ImportCsvAsync imports a
 * picked CSV file into the chosen account. Problems reach the view as message text, not
 * exceptions, except when saving a new connection. The view must set PickFileAsync; without it the
 * import stops quietly after the account check.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;
using Prilenia.Services;
using Prilenia.UI.Services;

namespace Prilenia.UI.ViewModels;

/// <summary>The bank connections that sync reads, and manual CSV import into an account.</summary>
public partial class BankConnectionsViewModel(AppDbContext db) : ObservableObject
{
    /// <summary>Set by the view: opens a file picker and returns the chosen path, or null.</summary>
    public Func<string[], Task<string?>>? PickFileAsync { get; set; }

    /// <summary>
    /// LoadAsync replaces both lists whole. AddConnectionAsync appends to the end without
    /// re-sorting, so a new connection stays out of name order until the next load.
    /// </summary>
    public ObservableCollection<BankConnection> Connections { get; } = new();
    public ObservableCollection<Account> Accounts { get; } = new();

    // ── Add form ──
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newAccessUrl = "";
    [ObservableProperty] private string _connectionMessage = "";

    // ── Manual import ──
    [ObservableProperty] private Account? _importAccount;
    [ObservableProperty] private string _importMessage = "";
    [ObservableProperty] private string _loadError = "";

    public async Task LoadAsync()
    {
        List<BankConnection> connections;
        List<Account> accounts;
        // Cleared first so that a successful reload hides an earlier error.
        LoadError = "";
        try
        {
            // Not tracked: a sync in another context updates LastSyncedAt.
            connections = await db.BankConnections.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
            accounts = await db.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name).ToListAsync();
        }
        catch (Exception ex)
        {
            LoadError = DashboardViewModel.LoadErrorText(ex, "bank connections");
            return;
        }
        // The collections change only after both queries have succeeded, so a failed load keeps
        // the previous lists on screen.
        Connections.Clear();
        foreach (var c in connections) Connections.Add(c);
        Accounts.Clear();
        foreach (var a in accounts) Accounts.Add(a);
    }

    [RelayCommand]
    private async Task AddConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(NewName) || string.IsNullOrWhiteSpace(NewAccessUrl))
        {
            ConnectionMessage = "Enter both a name and an access URL.";
            return;
        }
        var connection = new BankConnection { Name = NewName.Trim(), AccessUrl = NewAccessUrl.Trim() };
        db.BankConnections.Add(connection);
        await db.SaveChangesAsync();
        Connections.Add(connection);
        ConnectionMessage = $"Added {connection.Name}. Sync to fetch its accounts.";
        // The form fields are cleared only after the save has succeeded; if SaveChangesAsync
        // throws, the typed entry stays.
        NewName = NewAccessUrl = "";
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        if (ImportAccount is null)
        {
            ImportMessage = "Choose an account to import into.";
            return;
        }
        // A null path, whether from no picker or a cancelled pick, ends the import without any
        // message.
        var path = PickFileAsync is null ? null : await PickFileAsync(["*.csv"]);
        if (path is null) return;
        var file = Path.GetFileName(path);
        try
        {
            // The auto-categorise setting is read again on each import, so a change in Settings
            // applies without reloading this page.
            var count = await CsvImporter.ImportAsync(db, path, ImportAccount,
                UserSettingsService.Load().AutoCategorizeOnImport);
            // The check runs right after the import so that new spending over an envelope raises
            // its alert, still at most once per envelope per month.
            await new SpendingAlertService(db).CheckAsync();
            ImportMessage = $"Imported {count} transactions from {file} into {ImportAccount.Name}.";
        }
        catch (Exception ex) { ImportMessage = $"{file}: {ex.Message}"; }
    }
}
