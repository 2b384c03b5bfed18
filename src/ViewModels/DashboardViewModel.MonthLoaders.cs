/*
 * Loads the dashboard's period totals, top spending categories with a pie chart, a savings and
 * month-progress snapshot, and a six-month income-versus-spending trend into bindable properties
 * and chart collections. Each loader queries _db.Transactions and, when Scope is set, keeps only
 * accounts with that owner type. The summary and top-spending loaders also filter by
 * GetPeriodRange. LoadMonthSummaryAsync passes its totals to ComputeSnapshotMetrics, so the
 * snapshot follows the summary's period and scope. The trend ignores the period range and covers
 * the current month and the five before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.UI.Services;
 
namespace Prilenia.UI.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        // ── Data loaders ─────────────────────────────────────────────────────────
        private async Task LoadMonthSummaryAsync()
        {
            // A null start means no date filter at all; otherwise end is an exclusive bound.
            var (start, end) = GetPeriodRange();
            var query = _db.Transactions.Cashflow();
            if (Scope is { } mScope) query = query.Where(t => t.Account.OwnerType == mScope);
            if (start is not null) query = query.Where(t => t.TransactionDate >= start && t.TransactionDate < end);

            // Amounts are summed in memory: negatives count as spending, positives as income, and
            // zero amounts count as neither.
            var amounts = await query.Select(t => t.Amount).ToListAsync();
            var spending = amounts.Where(a => a < 0).Sum();
            var income = amounts.Where(a => a > 0).Sum();

            MonthSpending = $"${Math.Abs(spending):N0}";
            MonthIncome   = $"${income:N0}";
            // Spending is negative, so adding gives the net; income 3000 and spending -3500 give
            // -500, shown as "-$500" in red.
            var net = income + spending;
            MonthNet = $"{(net < 0 ? "-" : "+")}${Math.Abs(net):N0}";
            MonthNetColor = net >= 0 ? "#1A7A3C" : "#C0392B";
            
            // Spending is passed as a positive amount so the savings rate can subtract it
            // directly.
            ComputeSnapshotMetrics(income, Math.Abs(spending));
        }

        private async Task LoadTopSpendingAndChartAsync()
        {
            var (start, end) = GetPeriodRange();
            var spendQuery = _db.Transactions
                .Include(t => t.Category)
                .Include(t => t.Splits).ThenInclude(s => s.Category)
                .SpendingOnly();
            if (Scope is { } cScope) spendQuery = spendQuery.Where(t => t.Account.OwnerType == cScope);
            if (start is not null)   spendQuery = spendQuery.Where(t => t.TransactionDate >= start && t.TransactionDate < end);

            var txs = await spendQuery.ToListAsync();
            // Leaves turns each transaction into rows carrying a category id, name, color and
            // amount, which are grouped below.
            var rows = txs.SelectMany(Leaves).ToList();
            if (rows.Count == 0) { HasSpendingData = false; return; }

            // Groups are ranked by the absolute value of their summed amount, and only the six
            // largest are kept.
            var grouped = rows
                .GroupBy(r => new { r.CategoryId, r.Name, r.Color })
                .Select(g => new { CatName = g.Key.Name, CatColor = g.Key.Color, Total = Math.Abs(g.Sum(x => x.Amount)) })
                .OrderByDescending(g => g.Total)
                .Take(6)
                .ToList();
            // Bars and percentages are scaled against the largest group; with totals 800 and 200
            // the bar widths are 160 and 40 and the percentages are 100 and 25.
            var maxAmount = grouped.Max(g => g.Total);

            TopSpending.Clear();
            SpendingPieSeries.Clear();
            foreach (var grouping in grouped)
            {
                // Categories without a color get grey, so the list entry and any pie slice still
                // have a fill.
                var color = grouping.CatColor ?? "#9E9E9E";
                TopSpending.Add(new CategorySpendItem
                {
                    Name          = grouping.CatName,
                    Color         = color,
                    Amount        = grouping.Total,
                    AmountDisplay = $"${grouping.Total:N0}",
                    BarWidth      = (int)(grouping.Total / maxAmount * 160),
                    Percentage    = (double)(grouping.Total / maxAmount * 100),
                });

                // A color string that fails to parse still gives a list entry but no pie slice.
                if (SKColor.TryParse(color, out var skColor))
                {
                    SpendingPieSeries.Add(new PieSeries<double>
                    {
                        Values           = new[] { (double)grouping.Total },
                        Name             = grouping.CatName,
                        Fill             = new SolidColorPaint(skColor),
                        Stroke           = new SolidColorPaint(SKColors.White) { StrokeThickness = 2 },
                        DataLabelsSize   = 0,
                        OuterRadiusOffset = 6,
                    });
                }
            }
            // The flag depends on pie slices, so it is false when rows exist but no color parsed.
            HasSpendingData = SpendingPieSeries.Count > 0;
        }

        private void ComputeSnapshotMetrics(decimal income, decimal spent)
        {
            // Uses today's date, not the selected period, for progress and days left.
            var now        = DateTime.Now;
            var daysInMonth= DateTime.DaysInMonth(now.Year, now.Month);
            // On day 15 of a 30-day month this gives 50.
            var pctOfMonth = (double)now.Day / daysInMonth * 100.0;

            if (income > 0)
            {
                // Income 4000 with 3000 spent gives 25% and green; with 3900 spent it gives 2.5%
                // and amber; spending above income turns it red.
                var rate = (income - spent) / income * 100m;
                SavingsRateDisplay = $"{rate:N0}%";
                SavingsRateColor   = rate >= 20m ? "#1A7A3C"
                                   : rate >= 0   ? "#B45309"
                                   : "#C0392B";
            }
            else
            {
                // Without positive income a rate cannot be computed, so a dash is shown.
                SavingsRateDisplay = "–";
                SavingsRateColor   = "#A0AEBF";
            }

            // Today is not counted, so day 30 of a 30-day month gives "0 days left".
            var remaining = daysInMonth - now.Day;
            DaysLeftDisplay    = $"{remaining} days left";
            MonthProgressWidth = pctOfMonth;
        }

        private async Task BuildMonthlyTrendAsync()
        {
            var spendValues = new List<double>();
            var incomeValues= new List<double>();
            var labels      = new List<string>();

            // Runs from five months back to the current month, one database query per month.
            for (var i = -5; i <= 0; i++)
            {
                var dt    = DateTime.Now.AddMonths(i);
                // first is the month's first day and last is the next month's first day, used as
                // an exclusive bound.
                var first = new DateTime(dt.Year, dt.Month, 1);
                var last  = first.AddMonths(1);

                // Transfers are left out and the scope applies, as in the month summary.
                var trendQuery = _db.Transactions.Cashflow();
                if (Scope is { } tScope) trendQuery = trendQuery.Where(t => t.Account.OwnerType == tScope);
                var amounts = await trendQuery
                    .Where(t => t.TransactionDate >= first && t.TransactionDate < last)
                    .Select(t => t.Amount)
                    .ToListAsync();

                var sp = (double)Math.Abs(amounts.Where(a => a < 0).Sum());
                var inc= (double)amounts.Where(a => a > 0).Sum();

                // Months with no activity are skipped, so the three lists stay aligned but the
                // chart has no empty columns.
                if (sp > 0 || inc > 0)
                {
                    spendValues.Add(sp);
                    incomeValues.Add(inc);
                    labels.Add(dt.ToString("MMM"));
                }
            }

            // With no active month, the flag is cleared and the existing series and axes are left
            // as they were.
            if (!labels.Any()) { HasTrendData = false; return; }
 
            MonthlyBarSeries.Clear();
            MonthlyBarSeries.Add(new ColumnSeries<double>
            {
                Name        = "Income",
                Values      = incomeValues,
                Fill        = new SolidColorPaint(SKColor.Parse("#22C55E")),
                Stroke      = null,
                MaxBarWidth = 16,
            });
            MonthlyBarSeries.Add(new ColumnSeries<double>
            {
                Name        = "Spending",
                Values      = spendValues,
                Fill        = new SolidColorPaint(SKColor.Parse("#EF4444")),
                Stroke      = null,
                MaxBarWidth = 16,
            });
 
            MonthlyXAxes.Clear();
            MonthlyXAxes.Add(new Axis
            {
                Labels          = labels,
                TextSize        = 11,
                LabelsPaint     = new SolidColorPaint(new SKColor(113, 128, 150)),
                SeparatorsPaint = null
            });
 
            MonthlyYAxes.Clear();
            MonthlyYAxes.Add(new Axis
            {
                TextSize        = 10,
                LabelsPaint     = new SolidColorPaint(new SKColor(113, 128, 150)),
                Labeler         = v => v >= 1000 ? $"${v / 1000:N0}k" : $"${v:N0}",
                SeparatorsPaint = new SolidColorPaint(new SKColor(237, 242, 247)) { StrokeThickness = 1 },
            });

            HasTrendData = true;
        }
    }
}
