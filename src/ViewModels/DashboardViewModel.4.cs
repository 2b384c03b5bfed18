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
    [ObservableProperty]private string debtPayoffLabel = "Let's see how far you've come";
    [ObservableProperty]private string debtPaidDisplay = "$0.00";
    [ObservableProperty]private string debtRemainingDisplay = "$0.00";
    [ObservableProperty]private double debtProgressPct;
    [ObservableProperty]private bool hasDebtProgress;

    /// <summary>
    /// DebtColumn, DebtSpan and HasProgressRow are derived from HasBudget, so bindings only refresh
    /// if these notifications are raised here.
    /// </summary>
    partial void OnHasBudgetChanged(bool value)
    {
        OnPropertyChanged(nameof(DebtColumn));
        OnPropertyChanged(nameof(DebtSpan));
        OnPropertyChanged(nameof(HasProgressRow));
    }

    /// <summary>
    /// BudgetSpan and HasProgressRow also depend on HasDebtProgress, so they are re-raised here.
    /// </summary>
    partial void OnHasDebtProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(BudgetSpan));
        OnPropertyChanged(nameof(HasProgressRow));
    }

    // ---- Glance strip ----
    [ObservableProperty]private string cashOnHand    = "—";
    [ObservableProperty]private string cashSubline   = "on hand";
    [ObservableProperty]private string cashAfterBills = "—";
    [ObservableProperty]private string paceDisplay   = "—";
    /// <summary>
    /// Neutral grey, used until a pace has been computed.
    /// </summary>
    [ObservableProperty]private string paceColor     = "#8A97AD";
    [ObservableProperty]private bool   hasAttention;

    // ---- Month hero ----
    [ObservableProperty]private string savingsRateDisplay = "—";
    [ObservableProperty]private string savingsRateColor   = "#8A97AD";
    [ObservableProperty]private string daysLeftDisplay    = "—";
    [ObservableProperty]private string dailyBudgetDisplay = "—";
    [ObservableProperty]private double monthProgressWidth;

    [ObservableProperty]private bool hasDailyData;
    [ObservableProperty]private bool hasInsights;

    /// <summary>
    /// Yields one row per spending line for category totals. A split transaction contributes only
    /// its negative splits, even when a split has no category. An unsplit transaction counts only
    /// if it has a category, and its amount passes through whatever its sign.
    /// </summary>
    private static IEnumerable<(DateTime Date, string Category, decimal Amount)> CatRows(Transaction t)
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
    /// Unlike CatRows, splits without a category are skipped here, so Leaves can always key on a
    /// category id. Unsplit amounts are yielded whatever their sign.
    /// </summary>
    private static IEnumerable<(int Id, string Name, string Color, decimal Amount)> Leaves(Transaction t)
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

    [RelayCommand]
    private partial void GoToAccounts();

    [RelayCommand]
    private partial void GoToTransactions();

    [RelayCommand]
    private partial void GoToNetWorth();

    [RelayCommand]
    private partial void GoToBudgets();

    /// <summary>
    /// Month navigation is asynchronous because changing the month reloads the dashboard data.
    /// </summary>
    [RelayCommand]
    private partial Task PrevMonth();

    [RelayCommand]
    private partial Task NextMonth();

    [RelayCommand]
    private partial Task SelectAllTime();

    [RelayCommand]
    private partial Task SelectCurrentMonth();

    [RelayCommand]
    private partial Task LoadAsync();

}
