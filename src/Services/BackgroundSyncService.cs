/*
 * Fetches each bank connection's feed over HTTP and merges it into the database. Accounts are
 * found by external id or created, their balances are overwritten, and transactions whose ids the
 * account lacks are added for review. RunSyncAsync goes on past a connection that fails and
 * reports through the static SyncStatusChanged event.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;

namespace Prilenia.Services;

/// <summary>
/// Reads each bank connection's accounts and transactions from its aggregator
/// (<c>{AccessUrl}/accounts</c>) into the database. Status lines are raised on the caller's context.
/// The caller applies the rules, then checks the budgets.
/// </summary>
public class BackgroundSyncService(AppDbContext db, HttpClient http)
{
    public static event Action<string>? SyncStatusChanged;

    // ── The aggregator's JSON ──
    private record Feed(List<FeedAccount> Accounts);
    private record FeedAccount(string Id, string Name, string? Institution, string? Type, decimal Balance,
        List<FeedTransaction>? Transactions);
    private record FeedTransaction(string Id, DateTime Date, decimal Amount, string? Description, string? Merchant);

    /// <summary>
    /// Web defaults match property names without regard to case, so camelCase JSON fills these
    /// records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task RunSyncAsync()
    {
        SyncStatusChanged?.Invoke("Syncing...");
        var failed = new List<string>();
        try
        {
            foreach (var connection in await db.BankConnections.ToListAsync())
            {
                // A failing connection is only named in the final status; the others still sync.
                try { await SyncConnectionAsync(connection); }
                catch (Exception) { failed.Add(connection.Name); }
            }
        }
        catch (Exception)
        {
            // Reached when the connection list itself can't be read.
            SyncStatusChanged?.Invoke("Sync failed");
            return;
        }
        // For example "Last sync 3:05 PM · Main bank failed" when the connection named Main bank
        // threw.
        var status = $"Last sync {DateTime.Now:h:mm tt}";
        if (failed.Count > 0) status += $" · {string.Join(", ", failed)} failed";
        SyncStatusChanged?.Invoke(status);
    }

    private async Task SyncConnectionAsync(BankConnection connection)
    {
        // GetFromJsonAsync throws on a non-success status, and a JSON null body throws here.
        var feed = await http.GetFromJsonAsync<Feed>($"{connection.AccessUrl.TrimEnd('/')}/accounts", Json)
                   ?? throw new InvalidDataException("Empty answer");
        foreach (var a in feed.Accounts)
        {
            var account = await db.Accounts.FirstOrDefaultAsync(x => x.ExternalId == a.Id);
            if (account is null)
            {
                // A missing Type, or one that names no AccountType in any case, makes a Checking
                // account.
                account = new Account
                {
                    Name = a.Name,
                    InstitutionName = a.Institution,
                    AccountType = Enum.TryParse<AccountType>(a.Type, true, out var type) ? type : AccountType.Checking,
                    ExternalId = a.Id,
                };
                db.Accounts.Add(account);
            }
            account.BankConnectionId = connection.Id;
            account.Balance = a.Balance;
            // Saved at once, so a new account has its Id before its transactions refer to it.
            await db.SaveChangesAsync();

            var seen = (await db.Transactions
                .Where(t => t.AccountId == account.Id && t.ExternalId != null)
                .Select(t => t.ExternalId!)
                .ToListAsync()).ToHashSet();
            foreach (var t in a.Transactions ?? [])
            {
                // Add also returns false for an id repeated within one feed, so such a transaction
                // is added once.
                if (!seen.Add(t.Id)) continue;
                db.Transactions.Add(new Transaction
                {
                    AccountId = account.Id,
                    TransactionDate = t.Date,
                    Amount = t.Amount,
                    Description = t.Description ?? "",
                    MerchantName = t.Merchant,
                    ExternalId = t.Id,
                    NeedsReview = true,
                    CreatedAt = DateTime.Now,
                });
            }
        }
        // Set only after every account of the connection went through; this save also writes the
        // last account's transactions.
        connection.LastSyncedAt = DateTime.Now;
        await db.SaveChangesAsync();
    }
}
