/*
 * Refills RecentTrans with the ten newest transactions from the last 365 days, optionally narrowed
 * to one owner type. Each becomes a display row with signed currency text and a month-day date.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private async Task LoadRecentTransactionsAsync()
    {
        // RecentTrans is "the latest 10", not "filtered by period" — it should always
        // show the most recent activity, computed off the full 365-day window.
        var from = DateTime.UtcNow.AddDays(-365);
        // The Includes load Account and Category with the query so their names and colors are
        // available below.
        var q = _db.Transactions
            .Include(t => t.Account)
            .Include(t => t.Category)
            .Where(t => t.TransactionDate >= from);

        // A null Scope means every owner type is shown.
        if (Scope is OwnerType s) q = q.Where(t => t.Account!.OwnerType == s);

        // The sort runs before Take, so the ten kept are the newest ones.
        var transactions = await q.OrderByDescending(t => t.TransactionDate).Take(10).ToListAsync();

        // Clearing happens after the await, so old rows stay visible while the query runs.
        RecentTrans.Clear();
        // For example, Amount -42.5 gives "-$42.50" with IsDebit true, and zero gives "+$0.00" as
        // a credit.
        foreach (var t in transactions)
            RecentTrans.Add(new RecentTransactionItem
            {
                Description   = t.MerchantName ?? t.Description,
                AccountName   = t.Account?.Name ?? "",
                CategoryName  = t.Category?.Name ?? "Uncategorized",
                CategoryColor = t.Category?.Color ?? "#9E9E9E",
                AmountDisplay = $"{(t.Amount < 0 ? "-" : "+")}${Math.Abs(t.Amount):N2}",
                IsDebit       = t.Amount < 0,
                DateDisplay   = t.TransactionDate.ToString("MMM d")
            });
    }
}
