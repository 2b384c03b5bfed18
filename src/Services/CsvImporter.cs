using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;

namespace Prilenia.Services;

/// <summary>
/// The one CSV import, used by the folder watcher and the Bank Connections page. The file needs a
/// header naming Date, Description and Amount (Merchant optional); quoted fields are allowed.
/// </summary>
public static class CsvImporter
{
    /// <summary>
    /// Adds the file's rows to <paramref name="account"/> (an account of <paramref name="db"/>),
    /// skipping rows already present (same date, amount and description), and adds the new amounts
    /// to its balance, then applies the rules (when asked); the callers then check the budgets. A
    /// file that can't be read throws with the reason and saves nothing.
    /// </summary>
    public static async Task<int> ImportAsync(AppDbContext db, string path, Account account, bool applyRules)
    {
        var lines = (await File.ReadAllLinesAsync(path)).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) throw new InvalidDataException("The file is empty.");

        var header = SplitLine(lines[0]).Select(h => h.Trim()).ToList();
        int Column(string name) => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        int date = Column("Date"), description = Column("Description"), amount = Column("Amount"), merchant = Column("Merchant");
        if (date < 0 || description < 0 || amount < 0)
            throw new InvalidDataException("The header must name Date, Description and Amount.");

        // ── Rows (all parsed before anything is added) ──
        var rows = new List<Transaction>();
        for (var i = 1; i < lines.Count; i++)
        {
            var f = SplitLine(lines[i]);
            if (f.Count <= Math.Max(date, Math.Max(description, amount)))
                throw new InvalidDataException($"Line {i + 1} has too few fields.");
            if (!DateTime.TryParse(f[date].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                throw new InvalidDataException($"Line {i + 1}: \"{f[date]}\" is not a date.");
            if (!decimal.TryParse(f[amount].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var a))
                throw new InvalidDataException($"Line {i + 1}: \"{f[amount]}\" is not an amount.");
            var m = merchant >= 0 && merchant < f.Count ? f[merchant].Trim() : "";
            rows.Add(new Transaction
            {
                AccountId = account.Id,
                TransactionDate = d.Date,
                Amount = a,
                Description = f[description].Trim(),
                MerchantName = m.Length > 0 ? m : null,
                NeedsReview = true,
                CreatedAt = DateTime.Now,
            });
        }

        // ── Skip rows already present ──
        var existing = (await db.Transactions
                .Where(t => t.AccountId == account.Id)
                .Select(t => new { t.TransactionDate, t.Amount, t.Description })
                .ToListAsync())
            .Select(t => (t.TransactionDate, t.Amount, t.Description))
            .ToHashSet();
        var added = rows.Where(t => !existing.Contains((t.TransactionDate, t.Amount, t.Description))).ToList();

        // The balance is read afresh: a page's context may hold one that a sync has since changed.
        await db.Entry(account).ReloadAsync();
        account.Balance += added.Sum(t => t.Amount);
        db.Transactions.AddRange(added);
        await db.SaveChangesAsync();

        if (applyRules) await new TransactionRulesService(db).ApplyRulesAsync();
        return added.Count;
    }

    /// <summary>Splits one CSV line; a quoted field may hold commas and doubled quotes.</summary>
    private static List<string> SplitLine(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }
}
