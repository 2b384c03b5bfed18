using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;

namespace Prilenia.Services;

public record SpendingAlert(string Message);

/// <summary>
/// Warns when a category's spending this month passes its envelope in this month's personal
/// budget; each envelope fires once a month.
/// </summary>
public class SpendingAlertService(AppDbContext db)
{
    public static event Action<SpendingAlert>? AlertFired;

    // (envelope, year, month) already fired; syncs and imports may check at the same time.
    private static readonly HashSet<(int, int, int)> Fired = new();

    public async Task CheckAsync()
    {
        var now = DateTime.Now;
        var budget = await db.Budgets.FirstOrDefaultAsync(b =>
            b.Year == now.Year && b.Month == now.Month && b.OwnerType == OwnerType.Personal);
        if (budget is null) return;

        var envelopes = await db.BudgetEnvelopes.Include(e => e.Category)
            .Where(e => e.BudgetId == budget.Id).ToListAsync();
        var start = new DateTime(now.Year, now.Month, 1);
        var end = start.AddMonths(1);
        var txs = await db.Transactions.AsNoTracking()
            .Include(t => t.Splits)
            .SpendingOnly()
            .Where(t => t.TransactionDate >= start && t.TransactionDate < end)
            .ToListAsync();
        // Split transactions count under their splits' own categories; money out is negative.
        var spent = txs
            .SelectMany(t => t.HasSplits
                ? t.Splits.Select(s => (s.CategoryId, s.Amount))
                : [(t.CategoryId, t.Amount)])
            .GroupBy(r => r.CategoryId)
            .ToDictionary(g => g.Key ?? 0, g => -g.Sum(r => r.Amount));

        foreach (var e in envelopes)
        {
            var amount = spent.GetValueOrDefault(e.CategoryId);
            if (amount <= e.AllocatedAmount) continue;
            lock (Fired)
                if (!Fired.Add((e.Id, now.Year, now.Month))) continue;
            AlertFired?.Invoke(new SpendingAlert(
                $"{e.Category?.Name} is over budget: ${amount:N0} of ${e.AllocatedAmount:N0}"));
        }
    }
}
