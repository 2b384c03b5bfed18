/*
 * Checks transaction query filters, recurring-charge detection, goal progress and rule-based
 * categorising against an in-process database. xUnit makes a new class instance for each test, so
 * every test gets its own container, database context and Checking account. The account is only
 * tracked in the constructor and is saved with the test's first SaveChanges, alongside the rows Tx
 * adds. Tx dates each row a whole number of days before today's midnight, so expectations such as
 * the next charge date are relative to the day the test runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Models;
using Prilenia.Services;

namespace Prilenia.Tests;

public class RulesTests
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the container is ready when _db is
    /// resolved there.
    /// </summary>
    private readonly IServiceProvider _services = TestSupport.NewServices();
    private readonly AppDbContext _db;
    private readonly Account _acct = new() { Name = "Checking" };

    public RulesTests()
    {
        _db = _services.GetRequiredService<AppDbContext>();
        _db.Accounts.Add(_acct);
    }

    private Transaction Tx(string desc, decimal amount, int? cat = null, string? merchant = null, int daysAgo = 1)
    {
        var t = new Transaction { Account = _acct, Description = desc, Amount = amount, CategoryId = cat, MerchantName = merchant,
            TransactionDate = DateTime.Now.Date.AddDays(-daysAgo) };
        _db.Transactions.Add(t);
        return t;
    }

    [Fact]
    public void Cashflow_and_spending_only_leave_out_the_right_rows()
    {
        // Cashflow drops only the transfer row in category 2. SpendingOnly also drops pay
        // (category 1) and the uncategorised positive cash in, yet keeps the positive refund in
        // category 4.
        Tx("transfer", -100, 2); Tx("pay", 1000, 1); Tx("refund", 20, 4); Tx("cash in", 50); Tx("food", -30, 3); Tx("misc", -10);
        _db.SaveChanges();
        // Sorted by description, so the result does not depend on query order.
        string[] Names(IQueryable<Transaction> q) => q.Select(t => t.Description).OrderBy(d => d).ToArray();
        Assert.Equal(new[] { "cash in", "food", "misc", "pay", "refund" }, Names(_db.Transactions.Cashflow()));
        Assert.Equal(new[] { "food", "misc", "refund" }, Names(_db.Transactions.SpendingOnly()));
    }

    [Fact]
    public async Task Recurring_detection_finds_regular_charges_only()
    {
        // Three Netflix charges 30 days apart, with merchant spellings that differ only in case.
        // There is also a gym run with gaps of 8 and 30 days, and a music charge seen only twice.
        // Only the Netflix group is reported.
        Tx("x", -15.99m, merchant: "NETFLIX", daysAgo: 70); Tx("y", -17.99m, merchant: "Netflix", daysAgo: 40); Tx("z", -15.99m, merchant: "netflix", daysAgo: 10);
        Tx("gym", -40, daysAgo: 50); Tx("gym", -40, daysAgo: 42); Tx("gym", -40, daysAgo: 12);
        Tx("music", -9, daysAgo: 40); Tx("music", -9, daysAgo: 10);
        _db.SaveChanges();

        var item = Assert.Single(await _services.GetRequiredService<RecurringDetectionService>().DetectAsync());
        // Any of the three spellings may name the item, hence ignoring case.
        Assert.Equal("netflix", item.Name, ignoreCase: true);
        // -15.99 is the amount two of the three charges share, not their mean of about -16.66.
        Assert.Equal(-15.99m, item.TypicalAmount);
        // The last charge was 10 days ago, and adding the 30-day gap gives 20 days ahead.
        Assert.Equal(DateTime.Now.Date.AddDays(20), item.NextExpected);
    }

    [Fact]
    public async Task Goal_progress_per_type()
    {
        // Worked numbers follow. Pay A owes 1,500 against a 3,000 start, so it is at 50% with
        // $1,500 to go. The APR goal uses the balance-weighted rate of active debts: (1500×0.20 +
        // 500×0.12) / 2000 = 18%, halfway from 24% to 12%; the inactive card at 30% is left out.
        // Savings of 3,000 on a 2,000 target gives 150%, not capped. Pay B owes 500 against a 400
        // start and shows 0 rather than a negative figure.
        var cardA = new Account { Name = "A", Balance = -1500, InterestRate = 0.20m };
        var cardB = new Account { Name = "B", Balance = -500, InterestRate = 0.12m };
        var savings = new Account { Name = "S", Balance = 3000 };
        _db.Accounts.AddRange(cardA, cardB, savings, new Account { Name = "Old", Balance = -900, InterestRate = 0.30m, IsActive = false });
        _db.SaveChanges();
        _db.Goals.AddRange(
            new Goal { Name = "pay A", GoalType = "Paydown", AccountId = cardA.Id, StartValue = 3000 },
            new Goal { Name = "apr", GoalType = "AprTarget", StartValue = 0.24m, TargetValue = 0.12m },
            new Goal { Name = "save", GoalType = "Savings", AccountId = savings.Id, TargetValue = 2000 },
            new Goal { Name = "pay B", GoalType = "Paydown", AccountId = cardB.Id, StartValue = 400 });
        _db.SaveChanges();

        var goals = await _services.GetRequiredService<GoalsService>().GetAllAsync();
        // Goals come back in the order they were added.
        Assert.Equal(new[] { "pay A", "apr", "save", "pay B" }, goals.Select(g => g.Goal.Name));
        Assert.Equal(new[] { 50d, 50, 150, 0 }, goals.Select(g => Math.Round(g.ProgressPct, 6)));
        Assert.Equal("$1,500 to go", goals[0].ProjectionNote);
        Assert.Equal("18.0% APR now, target 12.0%", goals[1].ProjectionNote);
    }

    [Fact]
    public async Task Rules_apply_first_match_by_id_to_uncategorised_unsplit_rows()
    {
        // Rule ids are given out of insertion order, so the check is on precedence by id, not by
        // insertion.
        _db.TransactionRules.AddRange(new TransactionRule { Id = 2, MatchText = "STARBUCKS", CategoryId = 3 },
            new TransactionRule { Id = 1, MatchText = "coffee", CategoryId = 4 });
        // Matches both rules, ignoring case in the merchant name. Rule 1 has the lower id and
        // wins, giving category 4.
        var both = Tx("card", -5, merchant: "Starbucks Coffee");
        // Matches rule 2 through the description alone, giving category 3.
        var byDesc = Tx("STARBUCKS #12", -6);
        // Already categorised, so it stays at 8 even though coffee matches.
        var categorised = Tx("coffee shop", -7, 8);
        // Has a split, so rules leave it alone.
        var split = Tx("coffee beans", -8);
        split.Splits.Add(new TransactionSplit { Amount = -8, CategoryId = 3 });
        var none = Tx("rent", -900);
        _db.SaveChanges();

        // The count is the number of rows changed: both and byDesc.
        Assert.Equal(2, await _services.GetRequiredService<TransactionRulesService>().ApplyRulesAsync());
        // A new context reads what was stored, rather than entities tracked by _db.
        using var fresh = _services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        var cats = fresh.Transactions.ToDictionary(t => t.Id, t => t.CategoryId);
        Assert.Equal(new int?[] { 4, 3, 8, null, null }, new[] { both, byDesc, categorised, split, none }.Select(t => cats[t.Id]));
    }
}
