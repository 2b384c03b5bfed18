/*
 * Runs the add-transaction overlay. LoadAsync fills the account and category choices, and the
 * split commands keep Remaining equal to the amount minus the split amounts. SaveAsync validates
 * the input, writes one Transaction with its splits, closes the overlay, and then awaits the
 * reload callback. Each database use creates and disposes its own context, so the loaded Account
 * and Category objects are only used for their Ids.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;

namespace Prilenia.UI.ViewModels;

/// <summary>
/// Adds one transaction, optionally split across categories. <paramref name="close"/> hides the
/// overlay; <paramref name="saved"/> reloads the list after a save.
/// </summary>
public partial class TransactionDialogViewModel(IDbContextFactory<AppDbContext> dbFactory, Action close, Func<Task> saved)
    : ObservableObject
{
    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<SplitItemRow> Splits { get; } = new();

    [ObservableProperty] private Account? _selectedAccount;
    [ObservableProperty] private DateTime? _date = DateTime.Today;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _merchant = "";
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private Category? _selectedCategory;
    [ObservableProperty] private string _errorMessage = "";

    /// <summary>The amount less the splits; zero when the splits account for all of it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainingDisplay))]
    private decimal _remaining;

    /// <summary>
    /// Example: a Remaining of -5.5 shows as "Left to allocate: -$5.50".
    /// </summary>
    public string RemainingDisplay => $"Left to allocate: {(Remaining < 0 ? "-" : "")}${Math.Abs(Remaining):N2}";

    /// <summary>
    /// This adds to the collections without clearing them first. A load failure is shown in
    /// ErrorMessage instead of being thrown.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            foreach (var a in await db.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name).ToListAsync())
                Accounts.Add(a);
            foreach (var c in await db.Categories.OrderBy(c => c.Name).ToListAsync())
                Categories.Add(c);
        }
        catch (Exception ex) { ErrorMessage = DashboardViewModel.LoadErrorText(ex, "accounts and categories"); }
    }

    /// <summary>
    /// Remaining is recomputed when the amount changes, when any split reports an amount change, or
    /// when a split is removed.
    /// </summary>
    partial void OnAmountChanged(decimal value) => UpdateRemaining();
    private void UpdateRemaining() => Remaining = Amount - Splits.Sum(s => s.Amount);

    // ── Splits ──
    [RelayCommand]
    private void AddSplit()
    {
        // Each row shares the Categories collection and reports its amount edits through
        // AmountChanged, which keeps Remaining current.
        var row = new SplitItemRow(Categories);
        row.AmountChanged += (_, _) => UpdateRemaining();
        Splits.Add(row);
    }

    [RelayCommand]
    private void RemoveSplit(SplitItemRow row)
    {
        Splits.Remove(row);
        UpdateRemaining();
    }

    // ── Save / cancel ──
    [RelayCommand]
    private async Task SaveAsync()
    {
        // The first failing check sets the message. Example: an amount of 100 with splits of 60
        // and 30 leaves Remaining at 10, so the save is refused with "left to allocate: $10.00".
        // With no splits, Remaining is not checked.
        ErrorMessage =
            SelectedAccount is null                   ? "Choose an account." :
            string.IsNullOrWhiteSpace(Description)    ? "Enter a description." :
            Amount == 0                               ? "Enter an amount other than zero." :
            Splits.Count > 0 && Remaining != 0        ? $"The splits must add up to the amount ({RemainingDisplay.ToLower()})." :
            "";
        if (ErrorMessage != "") return;

        await using var db = await dbFactory.CreateDbContextAsync();
        // The top-level category is saved as chosen, alongside any splits. A cleared date falls
        // back to today, and a blank merchant is stored as null.
        db.Transactions.Add(new Transaction
        {
            AccountId       = SelectedAccount!.Id,
            TransactionDate = Date ?? DateTime.Today,
            Description     = Description.Trim(),
            MerchantName    = string.IsNullOrWhiteSpace(Merchant) ? null : Merchant.Trim(),
            Amount          = Amount,
            CategoryId      = SelectedCategory?.Id,
            NeedsReview     = false,
            CreatedAt       = DateTime.Now,
            Splits = Splits.Select(s => new TransactionSplit
            {
                CategoryId = s.SelectedCategoryId,
                Amount     = s.Amount,
                Notes      = s.Notes,
            }).ToList(),
        });
        await db.SaveChangesAsync();

        // The overlay closes before the reload runs, so the list refreshes behind a dialog that is
        // already gone.
        close();
        await saved();
    }

    /// <summary>
    /// Closes without saving; nothing is written to the database before Save.
    /// </summary>
    [RelayCommand]
    private void Cancel() => close();
}
