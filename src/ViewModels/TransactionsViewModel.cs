/*
 * Lists the transactions in the current owner scope, newest first, as ready-to-show rows, and lets
 * the user add a transaction through an overlay dialog or approve the newest flagged row. A load
 * runs when the view model is built and again whenever either filter flag changes. A version
 * counter makes sure only the most recently started load fills the collection. The host must set
 * ShowOverlay and HideOverlay, and the dialog gets LoadAsync so the list refreshes after it saves.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;

namespace Prilenia.UI.ViewModels;

/// <summary>
/// Display values only: the date, amount and colour are already formatted, so the row keeps no link
/// to its entity apart from Id.
/// </summary>
public record TransactionRow(int Id, string DateDisplay, string Description, string AccountName,
    string CategoryName, string AmountDisplay, string AmountColor, bool NeedsReview);

/// <summary>
/// The transactions in the current scope, newest first. Each load and save uses a context of its
/// own, so rows changed elsewhere (a sync, the rules) show their stored values.
/// </summary>
public partial class TransactionsViewModel : ObservableObject
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Each load takes the next number when it starts. A load whose number is no longer the latest
    /// throws its results away.
    /// </summary>
    private int _loadVersion;

    public TransactionsViewModel(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        // A constructor can't await, so the first load starts here and runs on its own.
        _ = LoadAsync();
    }

    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }

    public ObservableCollection<TransactionRow> Transactions { get; } = new();

    [ObservableProperty] private bool _showOnlyNeedsReview;
    [ObservableProperty] private bool _showOnlyUncategorized;

    /// <summary>
    /// Each filter toggle starts a fresh load. The version check in LoadAsync settles quick toggles
    /// in favour of the last one.
    /// </summary>
    partial void OnShowOnlyNeedsReviewChanged(bool value) => _ = LoadAsync();
    partial void OnShowOnlyUncategorizedChanged(bool value) => _ = LoadAsync();

    public async Task LoadAsync()
    {
        // A load started later wins: the first page load can still be running when the sync sets
        // the review filter.
        var version = ++_loadVersion;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.Transactions
            .Include(t => t.Account)
            .Include(t => t.Category)
            .Include(t => t.Splits)
            .AsQueryable();
        // The scope is read from the shared main-window filter each time a load runs. When it is
        // null, accounts of every owner type are shown.
        if (MainWindowViewModel.CurrentScopeFilter is OwnerType s) q = q.Where(t => t.Account.OwnerType == s);
        if (ShowOnlyNeedsReview)   q = q.Where(t => t.NeedsReview);
        // A split transaction keeps its categories on its splits, so it counts as categorised even
        // when CategoryId is null.
        if (ShowOnlyUncategorized) q = q.Where(t => t.CategoryId == null && !t.Splits.Any());

        // Id breaks ties between rows on the same date, which keeps the order stable between
        // loads.
        var list = await q.OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id).ToListAsync();
        // Example: load 1 is still awaiting when a filter change starts load 2. Load 1 then sees 1
        // != 2 and returns without touching the collection.
        if (version != _loadVersion) return;

        Transactions.Clear();
        // The merchant name is preferred over the description. The amount -12.5 shows as
        // "-$12.50", and 1000 shows as "+$1,000.00" under a culture that groups with commas.
        foreach (var t in list)
            Transactions.Add(new TransactionRow(
                t.Id,
                t.TransactionDate.ToString("MMM d, yyyy"),
                t.MerchantName ?? t.Description,
                t.Account.Name,
                t.HasSplits ? "Split" : t.Category?.Name ?? "Uncategorized",
                $"{(t.Amount < 0 ? "-" : "+")}${Math.Abs(t.Amount):N2}",
                t.Amount < 0 ? "#C0392B" : "#1A7A3C",
                t.NeedsReview));
    }

    // ── Commands ──
    [RelayCommand]
    private async Task AddTransactionAsync()
    {
        // The dialog closes by hiding the overlay, and it is handed LoadAsync to refresh this
        // list.
        var dialog = new TransactionDialogViewModel(_dbFactory, () => HideOverlay?.Invoke(), LoadAsync);
        await dialog.LoadAsync();
        ShowOverlay?.Invoke(dialog);
    }

    /// <summary>Clears NeedsReview on the newest review row shown (Ctrl+Enter).</summary>
    [RelayCommand]
    private async Task ApproveTopReviewAsync()
    {
        // Because rows are sorted newest first, the first flagged row is the newest one. Only rows
        // that pass the current filters can be approved.
        if (Transactions.FirstOrDefault(r => r.NeedsReview) is not { } row) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // If the row was deleted in the meantime, nothing is saved, but the list still reloads.
        if (await db.Transactions.FindAsync(row.Id) is { } t)
        {
            t.NeedsReview = false;
            await db.SaveChangesAsync();
        }
        await LoadAsync();
    }
}
