/*
 * Checks the main window's state from a fresh container and that each sidebar route shows its
 * page. It also checks that scope, collapsed groups and dark mode survive a rebuild of the
 * container. The route table pairs each route with its view-model type, page title and whether
 * ViewLocator has a view for it. Scope and theme are process-wide, so the last case resets both in
 * finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data.Enums;
using Prilenia.UI;
using Prilenia.UI.Services;
using Prilenia.UI.ViewModels;

namespace Prilenia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Container_makes_the_main_window_on_the_dashboard()
    {
        var services = TestSupport.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        Assert.IsType<DashboardViewModel>(main.CurrentView);
        Assert.Equal("Dashboard", main.PageTitle);
        // The first core nav item starts active.
        Assert.True(main.CoreNavItems[0].IsActive);
    }

    [AvaloniaFact]
    public void Every_sidebar_route_shows_its_page_and_title()
    {
        var services = TestSupport.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var pages = new (string Route, Type Vm, string Title, bool HasView)[]
        {
            ("accounts", typeof(AccountsViewModel), "Accounts", false),
            ("transactions", typeof(TransactionsViewModel), "Transactions", true),
            ("recurring", typeof(RecurringViewModel), "Recurring Transactions", true),
            ("networth", typeof(NetWorthViewModel), "Net Worth", true),
            ("budgets", typeof(BudgetsViewModel), "Budgets", true),
            ("cashflow", typeof(CashFlowViewModel), "Cash Flow", false),
            ("bills", typeof(BillCalendarViewModel), "Bill Calendar", false),
            ("goals", typeof(GoalsViewModel), "Goals", false),
            ("debt", typeof(DebtPayoffViewModel), "Debt Payoff Planner", true),
            ("retirement", typeof(RetirementViewModel), "Retirement Planner", true),
            ("reports", typeof(ReportsViewModel), "Reports", true),
            ("advisor", typeof(AIAdvisorViewModel), "Finance Advisor", true),
            ("planner", typeof(AIPlannerViewModel), "Finance Planner", false),
            ("banksync", typeof(BankConnectionsViewModel), "Bank Connections & Sync", true),
            ("settings", typeof(SettingsViewModel), "Settings", true),
            ("dashboard", typeof(DashboardViewModel), "Dashboard", true),
        };
        // NavItems plus three items exposed on their own make up the sidebar. Matching the count
        // proves the table lists every item.
        var sidebar = main.NavItems.Append(main.ReportsNavItem).Append(main.AiNavItem).Append(main.AiPlannerNavItem).ToList();
        Assert.Equal(pages.Length, sidebar.Count);
        foreach (var (route, vm, title, hasView) in pages)
        {
            // Single also fails on a missing or repeated route.
            var item = sidebar.Single(n => n.Route == route);
            main.NavigateToCommand.Execute(route);
            Assert.IsType(vm, main.CurrentView);
            Assert.Equal(title, main.PageTitle);
            Assert.True(item.IsActive);
            // Exactly one item is active after each navigation.
            Assert.Single(sidebar, n => n.IsActive);
            // A page is shown by its view, or by an empty area: never by its type name.
            var view = new ViewLocator().Build(main.CurrentView);
            Assert.Equal(hasView, view is UserControl);
            Assert.True(hasView || view.GetType() == typeof(Panel), route);
        }
    }

    [AvaloniaFact]
    public void Scope_collapsed_groups_and_dark_mode_come_back_on_the_next_start()
    {
        var services = TestSupport.NewServices();
        var first = services.GetRequiredService<MainWindowViewModel>();
        try
        {
            // Each change is saved straight away, as the Load below shows.
            first.SetScopeCommand.Execute("business");
            first.ToggleNavGroupCommand.Execute("planning");
            first.ToggleNavGroupCommand.Execute("system");
            first.ToggleDarkModeCommand.Execute(null);
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

            var saved = UserSettingsService.Load();
            // Collapsed groups are stored as a comma-joined list.
            Assert.Equal(("Business", "planning,system", true), (saved.ViewScope, saved.CollapsedNavGroups, saved.IsDarkMode));

            // Rebuilding from the saved settings acts as the next start.
            var restarted = App.BuildServices(saved);
            var next = restarted.GetRequiredService<MainWindowViewModel>();
            Assert.Equal(OwnerType.Business, MainWindowViewModel.CurrentScopeFilter);
            // The chosen scope's button gets the highlight colour and the All button stays
            // transparent.
            Assert.Equal(("#1C3A5F", "Transparent"), (next.BusinessScopeBg, next.AllScopeBg));
            // Only the two collapsed groups come back closed.
            Assert.Equal((true, false, true, false),
                (next.OverviewExpanded, next.PlanningExpanded, next.InsightsExpanded, next.SystemExpanded));
            // In dark mode the toggle offers light mode.
            Assert.Equal("Switch to Light Mode", next.DarkModeTooltip);
        }
        finally
        {
            // Put back to all scopes and the light theme for later tests.
            first.SetScopeCommand.Execute("all");
            App.SetDarkMode(false);
        }
    }
}
