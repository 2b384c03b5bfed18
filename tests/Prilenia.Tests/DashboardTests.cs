/*
 * Checks the dashboard's money figures, attention items, insights, charts and layout values on
 * seeded data, for this month, last month, all time and each owner scope. Loaded waits until the
 * view model stops loading and then expects no load error. Tests that change scope do so through
 * MainWindowViewModel's command and set it back to "all" in finally, because the scope filter is
 * shared.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LiveChartsCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;

namespace Prilenia.Tests;

public class DashboardTests
{
    /// <summary>
    /// M0 is the first day of this month and M1 the first day of last month, both computed once per
    /// run.
    /// </summary>
    static readonly DateTime M0 = new(DateTime.Now.Year, DateTime.Now.Month, 1), M1 = M0.AddMonths(-1);

    static Account Acct(string name, AccountType type, decimal balance, OwnerType owner = OwnerType.Personal, decimal? rate = null) =>
        new() { Name = name, AccountType = type, Balance = balance, OwnerType = owner, InterestRate = rate };

    static Transaction Tx(Account a, DateTime date, decimal amount, int? cat, string? merchant = null) =>
        new() { Account = a, TransactionDate = date, Amount = amount, CategoryId = cat, MerchantName = merchant, Description = merchant ?? "Row" };

    /// <summary>Both owners' accounts, crypto, this month's and last month's rows and an overspent personal budget.</summary>
    static IServiceProvider Seeded()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        Account chk = Acct("Checking", AccountType.Checking, 2000), sav = Acct("Savings", AccountType.Savings, 5000),
            card = Acct("Card", AccountType.CreditCard, -1500, rate: 0.24m), biz = Acct("Biz", AccountType.Checking, 3000, OwnerType.Business);
        // The asset is counted as CryptoQty × LivePrice = 500, not CurrentValue. Assets are
        // therefore 2000 + 5000 + 3000 + 500 = 10,500.
        db.Assets.Add(new Asset { Name = "BTC", AssetType = AssetType.Cryptocurrency, CurrentValue = 1, CryptoQty = 2, LivePrice = 250 });
        var split = Tx(chk, M0, -100, null, "Market");
        split.Splits.AddRange([new() { CategoryId = 3, Amount = -60 }, new() { CategoryId = 4, Amount = -40 }]);
        var review = Tx(card, M0, -200, 8, "MegaMart");
        review.NeedsReview = true;
        // The asserts treat category 1 as income and category 2 as transfers, which are left out.
        // This month's spending is 100 + 200 + 20 + 1200 = 1520. Income is 4000 + 30 (refund) +
        // 1000 = 5030.
        db.Transactions.AddRange(split, review,
            Tx(chk, M0, 4000, 1), Tx(card, M0, 30, 8, "MegaMart"), Tx(chk, M0, -500, 2), Tx(sav, M0, 500, 2),
            Tx(chk, M0, -20, null), Tx(chk, M0, -1200, 5, "Landlord"), Tx(biz, M0, 1000, 1),
            Tx(chk, M1, 4000, 1), Tx(chk, M1, -1200, 5, "Landlord"), Tx(chk, M1, -300, 3, "Market"));
        var budget = new Budget { Year = M0.Year, Month = M0.Month, OwnerType = OwnerType.Personal };
        db.Budgets.Add(budget);
        db.SaveChanges();
        // The envelopes total 300 + 100 + 1000 = 1400.
        db.BudgetEnvelopes.AddRange(new BudgetEnvelope { BudgetId = budget.Id, CategoryId = 3, AllocatedAmount = 300 },
            new BudgetEnvelope { BudgetId = budget.Id, CategoryId = 4, AllocatedAmount = 100 },
            new BudgetEnvelope { BudgetId = budget.Id, CategoryId = 5, AllocatedAmount = 1000 });
        db.SaveChanges();
        return sp;
    }

    static async Task<DashboardViewModel> Loaded(IServiceProvider sp)
    {
        var vm = sp.GetRequiredService<DashboardViewModel>();
        while (vm.IsLoading) await Task.Delay(10);
        Assert.Equal("", vm.LoadError);
        return vm;
    }

    [AvaloniaFact]
    public async Task Dashboard_figures_for_this_month_last_month_and_all_time()
    {
        var sp = Seeded();
        var vm = await Loaded(sp);

        // Net worth is 10,500 - 1,500. Interest is 1500 × 0.24 / 12 = 30. Cash in checking is 2000
        // + 3000 across both owners. The savings rate is 3510 / 5030 ≈ 69.8%, shown as 70%.
        Assert.Equal(("$9,000", "$10,500", "$1,500"), (vm.NetWorth, vm.TotalAssets, vm.TotalDebt));
        Assert.Equal(("Card", "24.00% APR", "~$30/mo interest"), (vm.HighestAprName, vm.HighestAprValue, vm.EstimatedMonthlyInterest));
        Assert.Equal(("$5,000.00", "in checking · +$5,000 in savings"), (vm.CashOnHand, vm.CashSubline));
        // Transfers are left out; the refund comes in as money in.
        Assert.Equal(("$1,520", "$5,030", "+$3,510", "70%"), (vm.MonthSpending, vm.MonthIncome, vm.MonthNet, vm.SavingsRateDisplay));
        // Splits count by their own categories, and the refund lowers Shopping.
        Assert.Equal(["Housing $1,200 160", "Shopping $170 22", "Groceries $60 8", "Dining $40 5"],
            vm.TopSpending.Select(c => $"{c.Name} {c.AmountDisplay} {c.BarWidth}"));
        // There is one pie slice per top category. Bar widths scale so the largest is 160:
        // 170/1200 × 160 ≈ 22.7 shows as 22.
        Assert.Equal(4, vm.SpendingPieSeries.Count);
        // Cumulative spending to date is $1,490 (the refund takes $30 off) against last month's $1,500.
        Assert.Equal($"$10 less than typical by day {DateTime.Now.Day}", vm.PaceDisplay);
        Assert.True(vm.HasDailyData && vm.HasTrendData);

        // The split transaction has its categories on its splits, so only one row lacks a category.
        Assert.Equal(["1 transaction need a category", "1 transaction flagged for review", "Budget exceeded by $90"],
            vm.AttentionItems.Select(a => a.Text));
        // The 1490 spent exceeds 1400 by 90, so progress is capped at 100.
        Assert.Equal(("$1,490 spent of $1,400 budget", 100.0, "#C0392B"), (vm.BudgetLabel, vm.BudgetProgressPct, vm.BudgetProgressColor));
        Assert.True(vm.HasBudget && vm.HasProgressRow);
        Assert.Equal(3, vm.BudgetSpan);

        // Groceries dropped from 300 to 60. Shopping had nothing last month.
        Assert.Equal(["Groceries: $60 this month, $240 less (80% down)", "Shopping: $170 this month (new category)",
            "Top merchant: Landlord: $1,200 across 1 transaction"], vm.Insights.Select(i => $"{i.Heading}: {i.Body}"));
        Assert.Equal(3, vm.InsightColumns);

        // Last month's spending is 1200 + 300 and its income is 4000. There is no budget for that
        // month, so HasBudget is false.
        await vm.PrevMonthCommand.ExecuteAsync(null);
        Assert.Equal((M1.ToString("MMMM yyyy"), true), (vm.SelectedPeriodLabel, vm.CanGoNext));
        Assert.Equal(("$1,500", "$4,000", "+$2,500"), (vm.MonthSpending, vm.MonthIncome, vm.MonthNet));
        Assert.Equal(["Housing", "Groceries"], vm.TopSpending.Select(c => c.Name));
        Assert.False(vm.HasBudget || vm.HasInsights);

        await vm.SelectAllTimeCommand.ExecuteAsync(null);
        Assert.Equal(("All Time", "TOTAL SPENDING", false), (vm.SelectedPeriodLabel, vm.SpendingCardLabel, vm.CanGoNext));
        // All-time spending is 1520 + 1500 and income is 5030 + 4000.
        Assert.Equal(("$3,020", "$9,030"), (vm.MonthSpending, vm.MonthIncome));
        Assert.Equal("Housing $2,400", $"{vm.TopSpending[0].Name} {vm.TopSpending[0].AmountDisplay}");
        Assert.True(vm.HasBudget && vm.HasDailyData && !vm.IsLoading);
    }

    [AvaloniaFact]
    public async Task Business_scope_shows_only_business_accounts_and_rows()
    {
        var sp = Seeded();
        var main = sp.GetRequiredService<MainWindowViewModel>();
        main.SetScopeCommand.Execute("business");
        try
        {
            var vm = await Loaded(sp);
            // Only Biz counts, so there is no debt and no interest line.
            Assert.Equal(("$3,000", "$3,000", "$0", ""), (vm.NetWorth, vm.TotalAssets, vm.TotalDebt, vm.EstimatedMonthlyInterest));
            Assert.Equal(["Biz"], vm.Accounts.Select(a => a.Name));
            Assert.Equal(("$0", "$1,000", "+$1,000"), (vm.MonthSpending, vm.MonthIncome, vm.MonthNet));
            Assert.Empty(vm.TopSpending);
        }
        finally { main.SetScopeCommand.Execute("all"); }
    }

    [AvaloniaFact]
    public async Task Charts_keep_to_the_scope_cashflow_and_times_of_day_and_a_failed_reload_shows_its_error()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        Account chk = Acct("Checking", AccountType.Checking, 2000), biz = Acct("Biz", AccountType.Checking, 3000, OwnerType.Business);
        // A transfer, business rows, and spending with a time of day on last month's last day and today.
        db.Transactions.AddRange(Tx(chk, M1, 3000, 1), Tx(chk, M1, -500, 2), Tx(biz, M1, 2000, 1), Tx(biz, M1, -700, 8),
            Tx(chk, M0.AddDays(-1).AddHours(15), -100, 3), Tx(chk, DateTime.Now, -50, 4));
        db.SaveChanges();
        var main = sp.GetRequiredService<MainWindowViewModel>();
        main.SetScopeCommand.Execute("personal");
        try
        {
            var vm = await Loaded(sp);
            static double[] Values(ISeries s) => s.Values!.Cast<double>().ToArray();
            // The series are income, then spending, for last month and this month. Leaving out Biz
            // and the transfer gives 3000 and 100 rather than 5000 and 1300.
            Assert.Equal([[3000.0, 0], [100.0, 50]], vm.MonthlyBarSeries.Select(Values));
            Assert.Equal(50.0, Values(vm.DailySpendSeries[^1])[^1]);

            await vm.PrevMonthCommand.ExecuteAsync(null);
            // The 15:00 row on last month's final day is the last daily point of that month.
            Assert.Equal(("$100", 100.0), (vm.MonthSpending, Values(vm.DailySpendSeries[^1])[^1]));
            await vm.SelectAllTimeCommand.ExecuteAsync(null);
            Assert.Equal([100.0, 50], Values(vm.DailySpendSeries[0])[^2..]);

            // Renaming the table makes the next load fail. The error must show in LoadError, and
            // IsLoading must be reset.
            db.Database.ExecuteSqlRaw("ALTER TABLE Transactions RENAME TO Hidden");
            await vm.SelectCurrentMonthCommand.ExecuteAsync(null);
            Assert.StartsWith("Failed to load dashboard: SQLite Error 1: 'no such table: Transactions'", vm.LoadError);
            Assert.False(vm.IsLoading);
        }
        finally { main.SetScopeCommand.Execute("all"); }
    }

    [AvaloniaFact]
    public async Task Bill_due_soon_and_debt_goal_cards()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        Account chk = Acct("Checking", AccountType.Checking, 2000), card = Acct("Card", AccountType.CreditCard, -1500, rate: 0.2m);
        // Every 30 days, last 25 days ago: the next one is due in 5 days.
        foreach (var ago in new[] { 25, 55, 85 })
            db.Transactions.Add(Tx(chk, DateTime.Today.AddDays(-ago), -15, 6, "City Water"));
        db.Accounts.Add(card);
        db.SaveChanges();
        // With a start of 3000 and a target of 0, a balance of -1500 means 50% paid off. After the
        // update to -750, it is 75%, and net worth becomes 2000 - 750.
        db.Goals.Add(new Goal { Name = "Card payoff", GoalType = "Paydown", AccountId = card.Id, StartValue = 3000, TargetValue = 0 });
        db.SaveChanges();

        var vm = await Loaded(sp);
        var bill = Assert.Single(vm.AttentionItems);
        Assert.Equal(("1 bill due in the next 7 days", "about $15 expected"), (bill.Text, bill.Detail));
        Assert.Equal("≈ $1,985 left after upcoming bills (30d)", vm.CashAfterBills);
        Assert.Equal(("Card payoff", 50.0, "#facc15", 0.5), (vm.DebtGoalName, vm.DebtGoalPct, vm.DebtGoalColor, vm.DebtGoalProgress));
        Assert.Equal((true, 0, 3), (vm.HasProgressRow, vm.DebtColumn, vm.DebtSpan));
        // A balance saved past this context (as a dropped file's import saves it) shows on the next dashboard.
        db.Accounts.Where(a => a.Id == card.Id).ExecuteUpdate(s => s.SetProperty(a => a.Balance, -750m));
        Assert.Equal(("$1,250", 75.0), ((vm = await Loaded(sp)).NetWorth, vm.DebtGoalPct));
    }

    [AvaloniaFact]
    public async Task View_builds_attention_rows_and_insight_columns()
    {
        var sp = Seeded();
        var vm = await Loaded(sp);
        var view = new DashboardView();
        var window = new Window { Content = view, DataContext = vm, Width = 1200, Height = 900 };
        window.Show();
        var buttons = view.GetVisualDescendants().OfType<Button>().ToList();
        // Each attention item needs a button bound to its own OpenCommand, and the insight grid
        // uses InsightColumns.
        Assert.All(vm.AttentionItems, a => Assert.Contains(buttons, b => b.Command == a.OpenCommand));
        Assert.Equal(3, view.GetVisualDescendants().OfType<UniformGrid>().Single().Columns);
        window.Close();
    }
}
