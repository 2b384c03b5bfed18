/*
 * Keeps the dashboard's layout flags in sync and turns transactions into per-category rows. When
 * HasBudget or HasDebtProgress changes, the change hooks re-announce the computed layout
 * properties that depend on them. CatRows and Leaves each yield zero or more rows for one
 * transaction.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.Services;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    // ---- Debt-payoff hero ----

    partial void OnHasBudgetChanged(bool value)
    {
        // The debt card's column and span depend on whether a budget exists, so bound views must
        // read them again.
        OnPropertyChanged(nameof(DebtColumn));
        OnPropertyChanged(nameof(DebtSpan));
        OnPropertyChanged(nameof(HasProgressRow));
    }

    partial void OnHasDebtProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(BudgetSpan));
        OnPropertyChanged(nameof(HasProgressRow));
    }

    /// <summary>
    /// A transaction with splits yields only its negative splits, so splits of -40 and +15 give one
    /// -40 row. A transaction without splits yields its whole amount, of either sign, but only when
    /// it has a CategoryId.
    /// </summary>
    private static IEnumerable<(DateTime Date, string Cat, decimal Signed)> CatRows(Transaction t)
    {
        if (t.HasSplits)
        {
            foreach (var sp in t.Splits)
                if (sp.Amount < 0)
                    yield return (t.TransactionDate, sp.Category?.Name ?? "Uncategorized", sp.Amount);
        }
        else if (t.CategoryId.HasValue)
            yield return (t.TransactionDate, t.Category?.Name ?? "Uncategorized", t.Amount);
    }
    /// <summary>
    /// Unlike CatRows, each split here must also have a CategoryId. A missing Category object falls
    /// back to the name "Uncategorized" and the color "#9E9E9E".
    /// </summary>
    private static IEnumerable<(int CategoryId, string Name, string Color, decimal Amount)> Leaves(Transaction t)
    {
        if (t.HasSplits)
        {
            foreach (var sp in t.Splits)
                if (sp.CategoryId.HasValue && sp.Amount < 0)
                    yield return (sp.CategoryId.Value, sp.Category?.Name ?? "Uncategorized",
                        sp.Category?.Color ?? "#9E9E9E", sp.Amount);
        }
        else if (t.CategoryId.HasValue)
            yield return (t.CategoryId.Value, t.Category?.Name ?? "Uncategorized",
                t.Category?.Color ?? "#9E9E9E", t.Amount);
    }

}
