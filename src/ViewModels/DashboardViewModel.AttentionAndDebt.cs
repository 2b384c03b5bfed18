using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;
using Prilenia.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>Items worth a manual look: uncategorized or review-flagged transactions, upcoming bills and budget overruns.</summary>
    private async Task LoadAttentionAsync()
    {
        AttentionItems.Clear(); HasAttention = false; CashAfterBills = "";
        var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        // Attention rows are cleared and rebuilt on every call. Any month other than the current
        // one leaves the list empty and HasAttention false.
        if (_selectedMonth != monthStart) return; // month-specific items only for the current month

        /* Transactions with no category */
        try
        {
            // This counts uncategorized rows across all transactions, not just the selected month;
            // a split transaction has its categories on its splits. A failed query only drops
            // this row.
            var uncategorized = await _db.Transactions.CountAsync(t => t.CategoryId == null && !t.Splits.Any());
            if (uncategorized > 0) AttentionItems.Add(new AttentionItem("\uE7BA", $"{uncategorized} transaction{(uncategorized == 1 ? "" : "s")} need a category", "use Show uncategorized on the Transactions page to see them all", "transactions"));
        }
        catch { /* non-critical */ }

        /* Recently synced/imported transactions awaiting confirmation */
        try
        {
            var review = await _db.Transactions.CountAsync(t => t.NeedsReview);
            if (review > 0) AttentionItems.Add(new AttentionItem("\uE7C1", $"{review} transaction{(review == 1 ? "" : "s")} flagged for review", "imported rows waiting for your confirmation", "transactions"));
        }
        catch { }

        /* Bills hitting in the next 7 days (detected recurring, soon) + an expected-cash line */
        try
        {
            // Each block has its own try, so a failure in recurring detection still lets the
            // budget row and HasAttention run.
            var items = await _recurring.DetectAsync();
            // compare on the date at midnight so a bill due today isn't dropped
            var today = DateTime.Now.Date;
            // The window runs from today through today plus 7 days, inclusive at both ends, so it
            // spans eight calendar dates. The 30-day list below is a superset and overlaps it.
            var soon = items.Where(i => i.NextExpected.Date >= today && i.NextExpected.Date <= today.AddDays(7)).ToList();
            var month = items.Where(i => i.NextExpected.Date >= today && i.NextExpected.Date <= today.AddDays(30)).ToList();
            if (soon.Count > 0) AttentionItems.Add(new AttentionItem("\uE787", $"{soon.Count} bill{(soon.Count == 1 ? "" : "s")} due in the next 7 days", $"about ${soon.Sum(i => Math.Abs(i.TypicalAmount)):N0} expected", "bills"));
            if (month.Count > 0)
            {
                // Amounts are summed as absolute values, so charges stored as negatives still
                // reduce cash. For example, 2,000 cash on hand minus 350 and 1,200 in bills gives
                // "≈ $450 left".
                var monthBills = month.Sum(i => Math.Abs(i.TypicalAmount));
                var left = _cashOnHandRaw - monthBills;
                // The sign is written in front of "$" by hand because Math.Abs drops it. For
                // example, -120 shows as "-$120".
                CashAfterBills = $"≈ {(left < 0 ? "-" : "")}${Math.Abs(left):N0} left after upcoming bills (30d)";
            }
        }
        catch { }

        /* Budget overruns (computed in LoadBudgetProgressAsync) */
        if (_budgetOverAmount > 0) AttentionItems.Add(new AttentionItem("\uE9D2", $"Budget exceeded by ${_budgetOverAmount:N0}", BudgetMonthLabel, "budgets"));

        HasAttention = AttentionItems.Count > 0;
    }
    /// <summary>Multi-progress card showing paydown or APR-target progress of the first debt goal.</summary>
    private async Task LoadDebtProgressAsync()
    {
        try
        {
            var goals = await _services.GetRequiredService<Prilenia.Services.GoalsService>().GetAllAsync();
            // Only the first active Paydown or AprTarget goal in GetAllAsync order is shown. Other
            // goal types and archived goals are skipped.
            var debt = goals.FirstOrDefault(g => (g.Goal.GoalType == "Paydown" || g.Goal.GoalType == "AprTarget") && !g.Goal.IsArchived);
            if (debt == null) { HasDebtProgress = false; return; }
            HasDebtProgress = true;
            DebtGoalName    = debt.Goal.Name;
            DebtGoalLabel   = debt.ProjectionNote;
            DebtGoalPct     = debt.ProgressPct;
            var isApr = debt.Goal.GoalType == "AprTarget";
            // Both branches use the same thresholds: at least 100 is green, at least 75 is blue,
            // at least 40 is yellow, and anything lower is red.
            DebtGoalColor   = isApr
                ? (debt.ProgressPct >= 100 ? "#16a34a" : debt.ProgressPct >= 75 ? "#4361ee" : debt.ProgressPct >= 40 ? "#facc15" : "#ef4444")
                : (debt.ProgressPct >= 100 ? "#16a34a" : debt.ProgressPct >= 75 ? "#4361ee" : debt.ProgressPct >= 40 ? "#facc15" : "#ef4444");
            // The bar is kept at a minimum of 4% so it stays visible at zero progress. No upper
            // clamp is applied here.
            DebtGoalProgress = Math.Max(0.04, debt.ProgressPct / 100.0);
        }
        catch { HasDebtProgress = false; /* best-effort */ }
    }
    /// <summary>
    /// A space is inserted before each capital letter after the first, so "AprTarget" becomes "Apr
    /// Target".
    /// </summary>
    private static string FormatType(string t) =>
        string.Concat(t.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
