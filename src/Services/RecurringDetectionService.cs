using System.Numerics;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;

namespace Prilenia.Services;

public record RecurringItem(string Name, decimal TypicalAmount, DateTime NextExpected);

public class RecurringDetectionService(AppDbContext db)
{
    /// <summary>
    /// Money-out rows of the last 180 days (transfers left out), grouped by merchant, else
    /// description, case-insensitive. A group recurs with at least 3 rows, a median gap of 7–35
    /// days and every gap within 5 days of the median.
    /// </summary>
    public async Task<List<RecurringItem>> DetectAsync()
    {
        var since = DateTime.Now.Date.AddDays(-180);
        var rows = await db.Transactions.Cashflow()
            .Where(t => t.Amount < 0 && t.TransactionDate >= since)
            .Select(t => new { t.TransactionDate, t.Amount, t.MerchantName, t.Description })
            .ToListAsync();

        var items = new List<RecurringItem>();
        foreach (var g in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.MerchantName) ? r.Description : r.MerchantName,
                     StringComparer.OrdinalIgnoreCase))
        {
            var list = g.OrderBy(r => r.TransactionDate).ToList();
            if (list.Count < 3) continue;
            var gaps = list.Zip(list.Skip(1), (a, b) => (b.TransactionDate - a.TransactionDate).TotalDays).ToList();
            var gap = Median(gaps);
            if (gap < 7 || gap > 35 || gaps.Any(d => Math.Abs(d - gap) > 5)) continue;
            items.Add(new RecurringItem(g.Key, Median(list.Select(r => r.Amount).ToList()), list[^1].TransactionDate.AddDays(gap)));
        }
        return items;
    }

    private static T Median<T>(List<T> values) where T : INumber<T>
    {
        var s = values.Order().ToList();
        var mid = s.Count / 2;
        return s.Count % 2 == 1 ? s[mid] : (s[mid - 1] + s[mid]) / (T.One + T.One);
    }
}
