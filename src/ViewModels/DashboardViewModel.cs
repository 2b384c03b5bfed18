/*
 * Loads the dashboard's figures from the EF Core context into bindable string, number and flag
 * properties and observable collections, and rebuilds them when the viewed period changes. The
 * constructor selects the current month and starts LoadAsync without awaiting it. LoadAsync runs
 * every loader one after another, while the month-navigation commands change _selectedMonth and
 * rerun only the period-dependent loaders through ReloadPeriodDataAsync. _selectedMonth is the
 * shared period state: null means all time, otherwise it holds the first day of a month, and
 * GetPeriodRange turns it into a half-open date range. A failing loader stops the ones after it;
 * its exception becomes LoadError text, and IsLoading is cleared in both cases.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.Services;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    private readonly RecurringDetectionService _recurring;
    private readonly IServiceProvider _services;

    // ── Headline properties ──

    [ObservableProperty] private string _netWorth = "$0";
    [ObservableProperty] private string _netWorthColor = "#1A7A3C";
    [ObservableProperty] private string _totalAssets = "$0";
    [ObservableProperty] private string _totalDebt = "$0";
    [ObservableProperty] private string _monthSpending = "$0";
    [ObservableProperty] private string _monthIncome = "$0";
    [ObservableProperty] private string _monthNet = "$0";
    [ObservableProperty] private string _monthNetColor = "#1A7A3C";
    /// <summary>
    /// Starts true because the constructor begins loading straight away; every load path sets it
    /// false again in a finally block.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _loadError = string.Empty;
    [ObservableProperty] private string _highestAprName = "";
    [ObservableProperty] private string _highestAprValue = "";
    [ObservableProperty] private string _estimatedMonthlyInterest = "";
    [ObservableProperty] private string _currentMonthLabel = "";

    // Month navigation
    private DateTime? _selectedMonth = new(DateTime.Now.Year, DateTime.Now.Month, 1);
    [ObservableProperty] private string _selectedPeriodLabel = DateTime.Now.ToString("MMMM yyyy");
    [ObservableProperty] private bool _isAllTime = false;
    [ObservableProperty] private bool _canGoNext = false;

    // Spending/income card headers
    [ObservableProperty] private string _spendingCardLabel = "SPENDING THIS MONTH";
    [ObservableProperty] private string _incomeCardLabel = "INCOME THIS MONTH";

    // Budget + debt progress bars (bottom of hero)
    [ObservableProperty] private string _budgetLabel = "No budget set";
    [ObservableProperty] private string _budgetMonthLabel = "";
    [ObservableProperty] private string _budgetSpent = "$0";
    [ObservableProperty] private string _budgetTotal = "$0";
    [ObservableProperty] private double _budgetProgressPct;
    [ObservableProperty] private string _budgetProgressColor = "#1A7A3C";
    [ObservableProperty] private bool _hasBudget;

    [ObservableProperty] private string _debtPayoffLabel = "";
    [ObservableProperty] private string _debtPaidDisplay = "";
    [ObservableProperty] private string _debtRemainingDisplay = "";
    [ObservableProperty] private double _debtProgressPct;
    [ObservableProperty] private bool _hasDebtProgress;
    [ObservableProperty] private string _debtGoalName = "";
    [ObservableProperty] private string _debtGoalLabel = "";
    [ObservableProperty] private double _debtGoalPct;
    [ObservableProperty] private string _debtGoalColor = "#4361ee";
    [ObservableProperty] private double _debtGoalProgress;

    // Cash on Hand (checking balance)
    [ObservableProperty] private string _cashOnHand = "$0";
    [ObservableProperty] private string _cashSubline = "in checking accounts";
    [ObservableProperty] private string _cashAfterBills = "";
    private decimal _cashOnHandRaw;

    // Spending pace (hero)
    [ObservableProperty] private string _paceDisplay = "";
    [ObservableProperty] private string _paceColor = "#5F6B7A";

    // Needs attention
    [ObservableProperty] private bool _hasAttention;
    public ObservableCollection<AttentionItem> AttentionItems { get; } = new();

    private decimal _budgetOverAmount;

    // KPIs
    [ObservableProperty] private string _savingsRateDisplay = "–";
    [ObservableProperty] private string _savingsRateColor = "#1A7A3C";
    [ObservableProperty] private string _daysLeftDisplay = "";
    [ObservableProperty] private string _dailyBudgetDisplay = "";

    // Month progress
    [ObservableProperty] private double _monthProgressWidth;

    // ── Insights ──
    [ObservableProperty] private bool _hasInsights;

    // Charts
    public ObservableCollection<ISeries> SpendingPieSeries { get; } = new();
    [ObservableProperty] private bool _hasSpendingData;
    [ObservableProperty] private bool _hasTrendData;
    public ObservableCollection<ISeries> DailySpendSeries { get; } = new();
    public ObservableCollection<Axis> DailyXAxes { get; } = new();
    public ObservableCollection<Axis> DailyYAxes { get; } = new();
    [ObservableProperty] private bool _hasDailyData;
    public ObservableCollection<ISeries> MonthlyBarSeries { get; } = new();
    public ObservableCollection<Axis> MonthlyXAxes { get; } = new();
    public ObservableCollection<Axis> MonthlyYAxes { get; } = new();

    // Accounts
    public ObservableCollection<AccountSummaryItem> Accounts { get; } = new();

    // Recent transactions
    public ObservableCollection<RecentTransactionItem> RecentTrans { get; } = new();

    // Top spending categories
    public ObservableCollection<CategorySpendItem> TopSpending { get; } = new();

    // Insight cards
    public ObservableCollection<InsightCard> Insights { get; } = new();

    public DashboardViewModel(AppDbContext db, RecurringDetectionService recurring, IServiceProvider services)
    {
        _db = db;
        _services = services;
        _recurring = recurring;

        // Day 1 of the current month, the same form every period comparison in this class expects,
        // so equality checks against it work.
        var thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        _selectedMonth = thisMonth;
        CurrentMonthLabel = thisMonth.ToString("MMMM yyyy");
        SelectedPeriodLabel = thisMonth.ToString("MMMM yyyy");
        SpendingCardLabel = "SPENDING - " + thisMonth.ToString("MMM yyyy").ToUpper();
        IncomeCardLabel = "INCOME - " + thisMonth.ToString("MMM yyyy").ToUpper();
        CanGoNext = false;
        // A chart measures before its data loads, and LiveCharts needs one axis each way for that.
        foreach (var axes in new[] { DailyXAxes, DailyYAxes, MonthlyXAxes, MonthlyYAxes }) axes.Add(new Axis());

        // The task is discarded on purpose; LoadAsync catches loader exceptions itself and reports
        // them through LoadError rather than rethrowing.
        _ = LoadAsync();
    }

    // ── Commands ──

    [RelayCommand]
    private void GoToAccounts() => MainWindowViewModel.RequestNavigation("accounts");

    [RelayCommand]
    private void GoToTransactions() => MainWindowViewModel.RequestNavigation("transactions");

    [RelayCommand]
    private void GoToNetWorth() => MainWindowViewModel.RequestNavigation("networth");

    [RelayCommand]
    private void GoToBudgets() => MainWindowViewModel.RequestNavigation("budgets");

    [RelayCommand]
    private async Task PrevMonth()
    {
        // From All Time (null) this falls back to the current month first, so the first Prev lands
        // on the month before the current one.
        _selectedMonth = (_selectedMonth ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1)).AddMonths(-1);
        IsAllTime = false;
        UpdatePeriodLabels();
        await ReloadPeriodDataAsync();
    }

    [RelayCommand]
    private async Task NextMonth()
    {
        // CanGoNext is true only when the selected month is before the current month, so forward
        // navigation stops at the current month and is disabled in All Time.
        if (!CanGoNext) return;
        _selectedMonth = (_selectedMonth ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1)).AddMonths(1);
        IsAllTime = false;
        UpdatePeriodLabels();
        await ReloadPeriodDataAsync();
    }

    [RelayCommand]
    private async Task SelectAllTime()
    {
        // Null is the all-time marker: GetPeriodRange returns no bounds for it. UpdatePeriodLabels
        // is not called here because it reads _selectedMonth.Value, which throws on null.
        _selectedMonth = null;
        IsAllTime = true;
        SelectedPeriodLabel = "All Time";
        CanGoNext = false;
        SpendingCardLabel = "TOTAL SPENDING";
        IncomeCardLabel = "TOTAL INCOME";
        await ReloadPeriodDataAsync();
    }

    [RelayCommand]
    private async Task SelectCurrentMonth()
    {
        _selectedMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        IsAllTime = false;
        UpdatePeriodLabels();
        await ReloadPeriodDataAsync();
    }

    private void UpdatePeriodLabels()
    {
        // Precondition: _selectedMonth is non-null; every caller assigns a month before calling.
        var sel = _selectedMonth.Value;
        SelectedPeriodLabel = sel.ToString("MMMM yyyy");
        CurrentMonthLabel = sel.ToString("MMMM yyyy");
        var thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        // Example: viewing the month before the current one gives true; viewing the current month
        // gives false.
        CanGoNext = sel < thisMonth;
        SpendingCardLabel = "SPENDING - " + sel.ToString("MMM yyyy").ToUpper();
        IncomeCardLabel = "INCOME - " + sel.ToString("MMM yyyy").ToUpper();
    }

    /// <summary>
    /// A subset of LoadAsync: accounts, the monthly trend, debt progress and attention items are
    /// not reloaded here and keep the values from the last full load.
    /// </summary>
    private async Task ReloadPeriodDataAsync()
    {
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            await LoadRecentTransactionsAsync();
            await LoadMonthSummaryAsync();
            await LoadTopSpendingAndChartAsync();
            await LoadDailySpendAsync();
            await LoadBudgetProgressAsync();
            await LoadInsightsAsync();
        }
        catch (Exception ex) { ShowLoadError(ex); }
        finally { IsLoading = false; }
    }

    private (DateTime? MonthStart, DateTime? MonthEnd) GetPeriodRange()
    {
        if (!_selectedMonth.HasValue)
            return (null, null);
        var sel = _selectedMonth.Value;
        // Half-open range: the end is the first day of the next month, so queries should use date
        // >= start and date < end.
        return (sel, sel.AddMonths(1));
    }

    // ── Load ──

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            // The loaders run strictly in sequence on the one context; if any throws, the ones
            // after it do not run for this load.
            await LoadAccountsAsync();
            await LoadRecentTransactionsAsync();
            await LoadMonthSummaryAsync();
            await LoadTopSpendingAndChartAsync();
            await LoadDailySpendAsync();
            await BuildMonthlyTrendAsync();
            await LoadBudgetProgressAsync();
            await LoadDebtProgressAsync();
            await LoadAttentionAsync();
            await LoadInsightsAsync();
        }
        catch (Exception ex) { ShowLoadError(ex); }
        finally { IsLoading = false; }
    }

    private void ShowLoadError(Exception ex) => LoadError = LoadErrorText(ex, "dashboard");

    /// <summary>A page's load-failure line: the recovery message for a damaged database, else
    /// "Failed to load {page}: …".</summary>
    public static string LoadErrorText(Exception ex, string page)
    {
        // A corrupted DB would keep poisoning every later query — short-circuit to the
        // recovery message instead of this page's own.
        if (DatabaseHealthService.IsCorruptionException(ex))
        {
            // Only the first corruption seen is recorded, so the stored message stays that of the
            // earliest failure.
            if (!DatabaseHealthService.IsCorrupted) DatabaseHealthService.MarkCorrupted(ex.Message);
            return DatabaseHealthService.RecoveryMessage;
        }
        var sb = new System.Text.StringBuilder();
        sb.Append("Failed to load ").Append(page).Append(": ").Append(ex.Message);
        // Walks the whole inner-exception chain, e.g. an outer "A" with inner "B" and innermost
        // "C" gives "Failed to load dashboard: A → B → C".
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            sb.Append(" → ").Append(inner.Message);
        return sb.ToString();
    }

    private async Task LoadInsightsAsync()
    {
        // Cleared before the month check so that cards from an earlier month disappear when the
        // early return below is taken.
        Insights.Clear();
        HasInsights = false;

        // Only show when viewing the current calendar month
        var thisMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        var current = _selectedMonth;
        // Insights exist only for the current calendar month; All Time or any other month leaves
        // the list empty and HasInsights false.
        if (!current.HasValue || current.Value != thisMonthStart)
            return;

        var thisEnd = thisMonthStart.AddMonths(1);
        // The comparison month is the one just before the current month; both months are loaded in
        // one query below.
        var lastStart = thisMonthStart.AddMonths(-1);

        await AddCategoryDeltaInsightsAsync(thisMonthStart, thisEnd, lastStart);
        await AddTopMerchantInsightAsync(thisMonthStart, thisEnd);

        HasInsights = Insights.Count > 0;
        // InsightColumns is a computed property with no backing field, so its change has to be
        // raised by hand after the list is rebuilt.
        OnPropertyChanged(nameof(InsightColumns));
    }

    private async Task AddCategoryDeltaInsightsAsync(DateTime thisStart, DateTime thisEnd, DateTime lastStart)
    {
        // Per-transaction amount accounting handles split and non-split category names.
        var q = _db.Transactions
                .Include(t => t.Category)
                .Include(t => t.Splits).ThenInclude(s => s.Category)
                .SpendingOnly();

        // The static scope is copied into a local so the query expression captures a plain value.
        var scope = Scope;
        if (scope.HasValue)
        {
            var iScope = scope.Value;
            q = q.Where(t => t.Account.OwnerType == iScope);
        }

        // Fetches both months' spending in one round trip, then CatRows expands each transaction
        // in memory into rows carrying Date, Cat and a signed amount.
        var rows = (await q
            .Where(t => t.TransactionDate >= lastStart && t.TransactionDate < thisEnd)
            .ToListAsync())
            .SelectMany(CatRows)
            .ToList();

        // Signed amounts are summed per category before taking the absolute value, so refunds net
        // against purchases within a month.
        var thisCats = rows.Where(r => r.Date >= thisStart)
            .GroupBy(r => r.Cat)
            .ToDictionary(g => g.Key, g => Math.Abs(g.Sum(r => r.Signed)));
        var lastCats = rows.Where(r => r.Date < thisStart)
            .GroupBy(r => r.Cat)
            .ToDictionary(g => g.Key, g => Math.Abs(g.Sum(r => r.Signed)));

        var allCats = thisCats.Keys.Union(lastCats.Keys);
        var deltas = new List<(string cat, decimal thisAmt, decimal lastAmt, decimal deltaAmt, double pct)>();
        foreach (var cat in allCats)
        {
            var thisAmt = thisCats.GetValueOrDefault(cat, 0m);
            var lastAmt = lastCats.GetValueOrDefault(cat, 0m);
            var delta = thisAmt - lastAmt;
            // Changes smaller than $25 either way are ignored whatever their percentage.
            if (Math.Abs(delta) < 25m) continue;
            // A category with nothing last month gets double.MaxValue as a marker; it then skips
            // the percentage filter and is shown as a new category, whose text never prints the
            // percentage.
            var pct = lastAmt == 0 ? double.MaxValue : (double)(delta / lastAmt) * 100.0;
            // Example: last 400, this 430 gives a delta of 30, which passes the dollar test, but
            // 7.5% is under 10%, so it is skipped; last 200, this 240 gives 20% and is kept.
            if (lastAmt > 0 && Math.Abs(pct) < 10.0) continue;
            deltas.Add((cat, thisAmt, lastAmt, delta, pct));
        }

        // At most two cards, chosen by the largest absolute dollar change, not by percentage.
        var top = deltas.OrderByDescending(d => Math.Abs(d.deltaAmt)).Take(2).ToList();
        foreach (var d in top)
        {
            string body;
            string color;
            string glyph;

            // Branch order matters: a new category is checked before a plain increase, and a drop
            // to zero before a partial decrease, so each case gets its own wording.
            if (d.lastAmt == 0)
            {
                body = $"${d.thisAmt:N0} this month (new category)";
                color = "#1E6EC8";
                glyph = "\uE8A7";
            }
            else if (d.deltaAmt > 0)
            {
                body = $"${d.thisAmt:N0} this month, ${d.deltaAmt:N0} more ({d.pct:F0}% up)";
                color = "#C0392B";
                glyph = "\uE8A7";
            }
            else if (d.thisAmt == 0)
            {
                body = $"Nothing yet this month - ${d.lastAmt:N0} last month";
                color = "#1A7A3C";
                glyph = "\uE74B";
            }
            else
            {
                body = $"${d.thisAmt:N0} this month, ${Math.Abs(d.deltaAmt):N0} less ({Math.Abs(d.pct):F0}% down)";
                color = "#1A7A3C";
                glyph = "\uE74B";
            }

            Insights.Add(new InsightCard(glyph, d.cat, body, color));
        }
    }

    /// <summary>
    /// Never below 1, so a layout bound to it still has one column when there are no cards.
    /// </summary>
    public int InsightColumns => Math.Max(1, Insights.Count);

    // ── Adaptive layout helpers ──
    // Progress bar row: hide whichever card is empty; a card shown alone spans the full row.
    // Debt is in column 2 when a budget exists; column 0 when there is none.

    public int BudgetSpan => HasDebtProgress ? 1 : 3;
    /// <summary>
    /// With both bars, budget spans 1 column and debt sits in column 2 with span 1; with debt only,
    /// debt moves to column 0 and spans 3; with budget only, budget spans 3.
    /// </summary>
    public int DebtColumn => HasBudget ? 2 : 0;
    public int DebtSpan => HasBudget ? 1 : 3;
    /// <summary>
    /// False when neither bar has data, letting the whole progress row be hidden.
    /// </summary>
    public bool HasProgressRow => HasBudget || HasDebtProgress;

    // Derived from global scope filter for convenience in queries
    private static OwnerType? Scope => MainWindowViewModel.CurrentScopeFilter;
}
