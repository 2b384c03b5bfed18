/*
 * Computes personal budget progress for one month and builds a twelve-month spending column chart
 * for the dashboard. The budget method takes the filtered month, or else the month of the latest
 * personal budget, totals its non-income envelope allocations, compares them with that month's
 * spending, and fills the bound progress properties; missing data or any exception sets HasBudget
 * to false. The trend method queries each month separately, optionally limited by Scope, then
 * rebuilds the series and both axis collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilenia.UI.Services;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private async Task LoadBudgetProgressAsync()
    {
        // Reset first so an early return or exception leaves no overage from an earlier load.
        _budgetOverAmount = 0m;
        try
        {
            // Determine which month to show:
            // If a filter is active use that month, otherwise default to the most recent budget
            DateTime m;
            if (_selectedMonth.HasValue)
            {
                m = _selectedMonth.Value;
            }
            else
            {
                var recentBudget = await _db.Budgets
                    .Where(b => b.OwnerType == OwnerType.Personal)
                    .OrderByDescending(b => b.Year).ThenByDescending(b => b.Month)
                    .FirstOrDefaultAsync();
                if (recentBudget == null) { HasBudget = false; return; }
                m = new DateTime(recentBudget.Year, recentBudget.Month, 1);
            }

            // A filtered month with no personal budget ends here with HasBudget false.
            var budget = await _db.Budgets.FirstOrDefaultAsync(b =>
                b.Year == m.Year && b.Month == m.Month && b.OwnerType == OwnerType.Personal);

            if (budget == null) { HasBudget = false; return; }

            var incomeKeywords = new[] { "income", "salary", "paycheck", "payroll", "revenue" };
            // Envelopes whose category name contains any keyword, ignoring case, are dropped after
            // loading; a null category counts as an empty name, so it is kept.
            var envelopes = (await _db.BudgetEnvelopes
                .Include(e => e.Category)
                .Where(e => e.BudgetId == budget.Id && e.AllocatedAmount > 0)
                .ToListAsync())
                .Where(e => !incomeKeywords.Any(k =>
                    (e.Category?.Name ?? "").Contains(k, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var allocatedTotal = envelopes.Sum(e => e.AllocatedAmount);
            // Also guards the division that computes pct below.
            if (allocatedTotal <= 0) { HasBudget = false; return; }

            var monthEnd = m.AddMonths(1);
            var spentRaw = (await _db.Transactions
                .SpendingOnly()
                .Where(t => t.TransactionDate >= m
                         && t.TransactionDate <  monthEnd)
                .Select(t => t.Amount)
                .ToListAsync())
                .Sum();

            // Abs makes the total positive whatever sign the summed spending amounts carry.
            var spent = Math.Abs(spentRaw);
            // Example: spent 1200 of 1000 gives 120, capped to 100, while the overage below is
            // 200.
            var pct = Math.Min(100.0, (double)(spent / allocatedTotal * 100));

            _budgetOverAmount = spent > allocatedTotal ? spent - allocatedTotal : 0m;
            BudgetSpent = $"${spent:N0}";
            BudgetTotal = $"${allocatedTotal:N0}";
            BudgetProgressPct = pct;
            BudgetMonthLabel = m.ToString("MMMM yyyy");
            BudgetLabel = $"${spent:N0} spent of ${allocatedTotal:N0} budget";
            // Example: 95 shows red, 80 amber, and exactly 75 green.
            BudgetProgressColor = pct > 90 ? "#C0392B" : pct > 75 ? "#B45309" : "#1A7A3C";
            HasBudget = true;
        }
        catch { HasBudget = false; }
    }

    // ── Chart builder ─────────────────────────────────────────────────────────
    private async Task LoadAllTimeTrendAsync()
    {
        // Build data for the last 12 months as monthly bar chart
        var now = DateTime.Now;
        var monthList = new List<double>();
        var labels = new List<string>();

        // Offsets -11 to 0 give twelve months, oldest first, ending with the current month; only
        // Year and Month of each offset date are used.
        for (int i = -11; i <= 0; i++)
        {
            var month = now.AddMonths(i);
            var first = new DateTime(month.Year, month.Month, 1);
            var last  = first.AddMonths(1);

            var spendQuery = _db.Transactions
                .SpendingOnly()
                .Where(t => t.TransactionDate >= first && t.TransactionDate < last);
            if (Scope is { } aScope) spendQuery = spendQuery.Where(t => t.Account.OwnerType == aScope);

            // The nullable cast lets a month with no matching rows sum to null, which becomes 0.
            var rawSum = await spendQuery.SumAsync(t => (double?)t.Amount);
            monthList.Add(Math.Abs(rawSum ?? 0));
            labels.Add(month.ToString("MMM"));
        }

        DailySpendSeries.Clear();
        // The tooltip indexes labels by point position, so monthList and labels must stay in the
        // same order and length.
        DailySpendSeries.Add(new ColumnSeries<double>
        {
            Values = monthList,
            Fill   = new SolidColorPaint(SKColor.Parse("#EF4444")),
            Stroke = null,
            MaxBarWidth = 22,
            XToolTipLabelFormatter = point =>
                $"{labels[point.Index]}: ${(int)(point.Model):N0}"
        });

        DailyXAxes.Clear();
        DailyXAxes.Add(new Axis
        {
            Labels     = labels,
            TextSize   = 10,
            LabelsPaint = new SolidColorPaint(new SKColor(160, 174, 191)),
            SeparatorsPaint = null
        });

        DailyYAxes.Clear();
        // Example labeler output: 1500 gives "$2k" because N0 rounds, and 800 gives "$800";
        // MinLimit keeps the axis starting at zero.
        DailyYAxes.Add(new Axis
        {
            TextSize        = 10,
            LabelsPaint     = new SolidColorPaint(new SKColor(160, 174, 191)),
            SeparatorsPaint = new SolidColorPaint(new SKColor(237, 242, 247)) { StrokeThickness = 1 },
            Labeler         = v => v >= 1000 ? $"${v / 1000:N0}k" : $"${v:N0}",
            MinLimit        = 0
        });

        HasDailyData = true;
    }
}
