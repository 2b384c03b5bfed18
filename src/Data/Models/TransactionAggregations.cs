namespace Prilenia.Data.Models;

public static class TransactionAggregations
{
    /// <summary>Money that really came in or went out: transfers between accounts are left out.</summary>
    public static IQueryable<Transaction> Cashflow(this IQueryable<Transaction> q) =>
        q.Where(t => t.Category == null || !t.Category.IsTransfer);

    /// <summary>
    /// Cashflow less income: money out, plus money in under a non-income category, so a refund
    /// lowers spending.
    /// </summary>
    public static IQueryable<Transaction> SpendingOnly(this IQueryable<Transaction> q) =>
        q.Cashflow().Where(t => t.Amount < 0 || (t.Category != null && !t.Category.IsIncome));
}
