/*
 * Builds the dashboard's cumulative daily-spending chart for the selected month and, for the
 * current month, a message comparing spending so far with a typical month. It loads spending
 * transactions for the month, up to today or the month's end, and filters them by account owner
 * type when Scope has a value. It sums them day by day into a running total, and averages the
 * cumulative curves of the preceding three months into a dashed "typical" line. Each call clears
 * and refills the shared series and axis collections. With no month selected, it blanks the pace
 * text and hands off to LoadAllTimeTrendAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Measure;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private async Task LoadDailySpendAsync()
    {
        if (_selectedMonth is null) { PaceDisplay = ""; await LoadAllTimeTrendAsync(); return; }

        var first   = _selectedMonth.Value;
        var now     = DateTime.Now;
        var isThisMonth = first.Year == now.Year && first.Month == now.Month;
        // The last day shown is today for the current month, otherwise the month's last day; the
        // query runs to the end of that day, so rows stamped with a time of day are included.
        var lastDay = isThisMonth ? now.Date : first.AddMonths(1).AddDays(-1);

        // Scope is read once, so the month query and the history query filter on the same value.
        var scope = Scope;

        var baseQuery = _db.Transactions.SpendingOnly();
        if (scope.HasValue)
            baseQuery = baseQuery.Where(t => t.Account.OwnerType == scope);

        var monthRows = await baseQuery
            .Where(t => t.TransactionDate >= first && t.TransactionDate < lastDay.AddDays(1))
            .Select(t => new { t.TransactionDate, t.Amount })
            .ToListAsync();

        // The method returns here before the series, axes and PaceDisplay are touched, so those
        // collections keep whatever they held before.
        if (!monthRows.Any()) { HasDailyData = false; return; }

        var dailyTotals = new List<double>();
        double running = 0;
        // Every day gets a point, including days with no rows. On the 12th of the current month
        // this gives 12 points.
        for (var d = first.Date; d <= lastDay; d = d.AddDays(1))
        {
            // Amounts are negated, so money out adds to the total and a refund takes from it.
            // The running sum makes each point cumulative: daily spends of 10, 0 and 5 plot as 10,
            // 10 and 15.
            running += (double)monthRows.Where(t => t.TransactionDate.Date == d).Sum(t => -t.Amount);
            dailyTotals.Add(running);
        }

        // Maps a chart x index back to its date for the tooltip and the axis labeler. Index 0 is
        // the first day of the month.
        var dateByIndex = Enumerable.Range(0, dailyTotals.Count)
                                    .Select(i => first.AddDays(i))
                                    .ToArray();

        var daysInMonth = DateTime.DaysInMonth(first.Year, first.Month);

        List<double>? typical = null;
        // History covers rows from three months back up to, but not including, the selected
        // month's first day.
        var histStart = first.AddMonths(-3);

        var histBase = _db.Transactions.SpendingOnly();
        if (scope.HasValue)
            histBase = histBase.Where(t => t.Account.OwnerType == scope);

        var histRows = await histBase
            .Where(t => t.TransactionDate >= histStart && t.TransactionDate < first)
            .Select(t => new { t.TransactionDate, t.Amount })
            .ToListAsync();

        if (histRows.Count > 0)
        {
            var byMonth = histRows.GroupBy(t => new DateTime(t.TransactionDate.Year, t.TransactionDate.Month, 1)).ToList();
            // The array is sized to the selected month. Days 29–31 of a longer history month are
            // dropped. A shorter history month adds its final running total on the days it lacks.
            var cumSums = new double[daysInMonth];
            foreach (var mg in byMonth)
            {
                double monthRunning = 0;
                for (int d = 1; d <= daysInMonth; d++)
                {
                    monthRunning += (double)mg.Where(t => t.TransactionDate.Day == d).Sum(t => -t.Amount);
                    cumSums[d - 1] += monthRunning;
                }
            }
            // Divides by the number of months that had at least one row, so a month with no
            // spending does not pull the average down. For example, two months with day-1 totals
            // of 20 and 40 give 30.
            typical = cumSums.Select(v => v / byMonth.Count).ToList();
        }

        PaceDisplay = "";
        if (isThisMonth && typical != null && dailyTotals.Count > 0)
        {
            // Compares the last shown day with the same day of the typical curve, with the index
            // clamped to the typical curve's length.
            var compareDay = Math.Min(dailyTotals.Count, typical.Count) - 1;
            var currentCum = dailyTotals[^1];
            var typicalCum = typical[compareDay];
            var diff = currentCum - typicalCum;
            // A gap under one dollar either way counts as on pace.
            if (Math.Abs(diff) < 1)
            {
                PaceDisplay = "on pace with a typical month";
                PaceColor = "#5F6B7A";
            }
            else if (diff > 0)
            {
                // N0 drops the cents, so a gap of 42 reads "$42 more than typical by day 12".
                PaceDisplay = $"${diff:N0} more than typical by day {now.Day}";
                PaceColor = "#B45309";
            }
            else
            {
                PaceDisplay = $"${Math.Abs(diff):N0} less than typical by day {now.Day}";
                PaceColor = "#1A7A3C";
            }
        }

        DailySpendSeries.Clear();
        // The typical series is added only when some history exists. When present, it goes into
        // the collection before the actual series.
        if (typical != null)
        {
            DailySpendSeries.Add(new LineSeries<double>
            {
                Values = typical,
                Fill   = null,
                Stroke = new SolidColorPaint(new SkiaSharp.SKColor(160, 174, 191)) { StrokeThickness = 2f, PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 6f, 4f }) },
                GeometrySize   = 0,
                GeometryStroke = null,
                GeometryFill   = null,
                LineSmoothness = 0.4,
                XToolTipLabelFormatter = (chartPoint) => $"Typical  ${chartPoint.Coordinate.PrimaryValue:N0}"
            });
        }

        var lineColor = SkiaSharp.SKColor.Parse("#EF4444");
        var fillColor = SkiaSharp.SKColor.Parse("#EF4444").WithAlpha(40);
        DailySpendSeries.Add(new LineSeries<double>
        {
            Values = dailyTotals,
            Fill   = new SolidColorPaint(fillColor),
            Stroke = new SolidColorPaint(lineColor) { StrokeThickness = 2f },
            GeometrySize   = 4,
            GeometryStroke = new SolidColorPaint(lineColor) { StrokeThickness = 1.5f },
            GeometryFill   = new SolidColorPaint(SkiaSharp.SKColors.White),
            LineSmoothness = 0.4,
            XToolTipLabelFormatter = (chartPoint) =>
            {
                // The point's x coordinate is its day index. Anything outside dateByIndex falls
                // back to a "Day n" label.
                var idx   = (int)chartPoint.Coordinate.SecondaryValue;
                var label = idx >= 0 && idx < dateByIndex.Length
                    ? dateByIndex[idx].ToString("MMM d")
                    : $"Day {chartPoint.Coordinate.SecondaryValue + 1}";
                return $"{label}  ${chartPoint.Coordinate.PrimaryValue:N0}";
            }
        });

        DailyXAxes.Clear();
        DailyXAxes.Add(new Axis
        {
            Labeler     = (value) =>
            {
                var idx = (int)value;
                if (idx < 0 || idx >= dateByIndex.Length) return "";
                var d = dateByIndex[idx];
                // Only day 1 and multiples of 5 get a label, for example Mar 1, Mar 5 and Mar 10,
                // which keeps the dense axis readable.
                return d.Day % 5 == 0 || d.Day == 1 ? $"{d:MMM d}" : "";
            },
            MinStep     = 1,
            TextSize    = 9,
            LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(160, 174, 191)),
            SeparatorsPaint = null,
            TicksPaint      = null
        });

        DailyYAxes.Clear();
        DailyYAxes.Add(new Axis
        {
            TextSize    = 10,
            LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(160, 174, 191)),
            Labeler     = v => v >= 1000 ? $"${v / 1000:N0}k" : $"${v:N0}",
            SeparatorsPaint = new SolidColorPaint(new SkiaSharp.SKColor(237, 242, 247)) { StrokeThickness = 1 },
            MinLimit    = 0
        });

        // This is set only after the series and both axes have been rebuilt.
        HasDailyData = true;
    }
}
