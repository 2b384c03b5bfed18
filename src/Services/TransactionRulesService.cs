using Microsoft.EntityFrameworkCore;
using Prilenia.Data;

namespace Prilenia.Services;

public class TransactionRulesService(AppDbContext db)
{
    /// <summary>
    /// Gives each uncategorised, unsplit transaction the category of the first rule (by Id) whose
    /// MatchText its merchant or description contains, case-insensitive. Returns how many changed.
    /// </summary>
    public async Task<int> ApplyRulesAsync()
    {
        var rules = await db.TransactionRules.OrderBy(r => r.Id).ToListAsync();
        if (rules.Count == 0) return 0;
        var rows = await db.Transactions.Where(t => t.CategoryId == null && !t.Splits.Any()).ToListAsync();

        var changed = 0;
        foreach (var t in rows)
        {
            var rule = rules.FirstOrDefault(r =>
                (t.MerchantName?.Contains(r.MatchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                t.Description.Contains(r.MatchText, StringComparison.OrdinalIgnoreCase));
            if (rule == null) continue;
            t.CategoryId = rule.CategoryId;
            changed++;
        }
        if (changed > 0) await db.SaveChangesAsync();
        return changed;
    }
}
