/*
 * Stateless view models for pages with no content. Accounts and Goals carry only ShowOverlay and
 * HideOverlay callbacks, which nothing here calls; they exist so the host can set them like it
 * does for pages that use overlays.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilenia.UI.ViewModels;

// ── Pages that have no content yet: each shows an empty area ──

public partial class AccountsViewModel : ObservableObject
{
    /// <summary>
    /// The host can set these; nothing in this class invokes them.
    /// </summary>
    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }
}

public partial class GoalsViewModel : ObservableObject
{
    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }
}

public partial class BudgetsViewModel : ObservableObject { }
public partial class DebtPayoffViewModel : ObservableObject { }
public partial class RetirementViewModel : ObservableObject { }
public partial class RecurringViewModel : ObservableObject { }
public partial class RulesViewModel : ObservableObject { }
public partial class MerchantRulesViewModel : ObservableObject { }
public partial class AIAdvisorViewModel : ObservableObject { }
public partial class AIPlannerViewModel : ObservableObject { }
public partial class ReportsViewModel : ObservableObject { }
public partial class CashFlowViewModel : ObservableObject { }
public partial class BillCalendarViewModel : ObservableObject { }
