/*
 * Drives the application shell: it builds the page view model for each route, highlights the
 * active sidebar item, and keeps the top-bar net worth, cash, sync, import, toast, update and
 * database-health displays current, while saving sidebar and scope preferences. Navigation funnels
 * through NavigateTo, which resolves a view model from the service provider, sets the title, marks
 * the matching NavItem active and starts a net-worth reload. The static CurrentScopeFilter is
 * shared state read by LoadNetWorthAsync; SetScope saves it and re-runs NavigateTo on the
 * remembered route. The constructor assigns _services before anything else, because selecting the
 * first nav item already navigates, then restores saved settings and subscribes to static events,
 * some of whose handlers post their updates to the Avalonia UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data.Enums;
using Prilenia.Services;
using Prilenia.UI.Services;

namespace Prilenia.UI.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Root provider that every page view model, the UserSettings object and each per-operation
        /// scope are resolved from.
        /// </summary>
        private readonly IServiceProvider _services;

        // Events
        public static event Action? AiEnabledChanged;
        /// <summary>
        /// Static, so one call reaches every subscribed instance; the constructor's subscriber
        /// rereads IsAiEnabled from the saved settings instead of receiving a value.
        /// </summary>
        public static void NotifyAiEnabledChanged() => AiEnabledChanged?.Invoke();

        /// <summary>
        /// Static routing hook: any code can raise a route string, and each subscribed instance
        /// passes it to NavigateTo, where unknown routes end on the dashboard.
        /// </summary>
        public static event Action<string>? NavigationRequested;
        public static void RequestNavigation(string route) => NavigationRequested?.Invoke(route);

        // ── Current view ─────────────────────────────────────────────
        [ObservableProperty] private ObservableObject _currentView;
        /// <summary>
        /// Bound to the sidebar selection; the generated setter only calls OnSelectedNavItemChanged
        /// when a different item is assigned, so reselecting the current item does not navigate
        /// again.
        /// </summary>
        [ObservableProperty] private NavItem _selectedNavItem;
        [ObservableProperty]
        private bool _isAiEnabled = true;

        partial void OnSelectedNavItemChanged(NavItem value)
        {
            // A cleared selection (null) is ignored so the current page stays.
            if (value != null)
                NavigateTo(value.Route);
        }

        // ── Global data scope filter ──────────────────────────────────
        // null = All, OwnerType.Personal = Personal, OwnerType.Business = Business
        public static OwnerType? CurrentScopeFilter { get; private set; } = null;

        // Visual state for scope buttons
        public string PersonalScopeBg => CurrentScopeFilter == OwnerType.Personal ? "#1C3A5F" : "Transparent";
        public string BusinessScopeBg => CurrentScopeFilter == OwnerType.Business ? "#1C3A5F" : "Transparent";
        public string AllScopeBg      => CurrentScopeFilter == null ? "#1C3A5F" : "Transparent";

        public string PersonalScopeFg => CurrentScopeFilter == OwnerType.Personal ? "White" : "#6B8EAF";
        public string BusinessScopeFg => CurrentScopeFilter == OwnerType.Business ? "White" : "#6B8EAF";
        public string AllScopeFg      => CurrentScopeFilter == null               ? "White" : "#6B8EAF";

        /// <summary>
        /// CurrentScopeFilter is static and the six scope brush properties are computed from it, so
        /// the toolkit cannot track them; each change to the filter must be followed by this call
        /// for the scope buttons to repaint. The button matching the scope gets the highlight
        /// background and white text, the other two a transparent background and muted text.
        /// </summary>
        private void NotifyScopeVisuals()
        {
            OnPropertyChanged(nameof(PersonalScopeBg));
            OnPropertyChanged(nameof(BusinessScopeBg));
            OnPropertyChanged(nameof(AllScopeBg));
            OnPropertyChanged(nameof(PersonalScopeFg));
            OnPropertyChanged(nameof(BusinessScopeFg));
            OnPropertyChanged(nameof(AllScopeFg));
        }

        /// <summary>
        /// Bound to the scope buttons with "personal", "business" or any other string, which means
        /// All. The static filter is set and the buttons repainted before saving, and a failed save
        /// is swallowed so the page reload below still runs.
        /// </summary>
        [RelayCommand]
        private void SetScope(string scope)
        {
            var newFilter = scope switch
            {
                "personal" => (OwnerType?)OwnerType.Personal,
                "business" => (OwnerType?)OwnerType.Business,
                _          => null
            };
            // Clicking the already active scope does nothing: no save and no rebuild. Two clicks
            // on Business therefore reload the page once.
            if (newFilter == CurrentScopeFilter) return;
            CurrentScopeFilter = newFilter;
            NotifyScopeVisuals();
            // Persist the user's scope choice
            try
            {
                var s = _services.GetRequiredService<UserSettings>();
                // Maps the same inputs to the stored form that RestoreScope reads back; any
                // unrecognised argument is stored as "All".
                s.ViewScope = scope switch { "personal" => "Personal", "business" => "Business", _ => "All" };
                UserSettingsService.Save(s);
            }
            catch { }
            // Reload the current page with new scope
            NavigateTo(_currentRoute);
        }

        // ── Expand/collapse state ─────────────────────────────────────
        [ObservableProperty] private bool _overviewExpanded = true;
        [ObservableProperty] private bool _planningExpanded = true;
        [ObservableProperty] private bool _insightsExpanded = true;
        [ObservableProperty] private bool _systemExpanded   = true;
        /// <summary>
        /// Set only while RestoreNavGroups assigns the four flags, so the change handlers skip
        /// SaveNavGroups instead of writing each intermediate state to settings.
        /// </summary>
        private bool _restoringNavGroups;

        // Chevron icons change when expanded/collapsed
        public string OverviewChevron  => OverviewExpanded  ? "\uE70D" : "\uE76C"; // ChevronDown : ChevronRight
        public string PlanningChevron  => PlanningExpanded  ? "\uE70D" : "\uE76C";
        public string InsightsChevron  => InsightsExpanded  ? "\uE70D" : "\uE76C";
        public string SystemChevron    => SystemExpanded    ? "\uE70D" : "\uE76C";

        // Notify chevrons when expanded changes
        partial void OnOverviewExpandedChanged(bool value)   { OnPropertyChanged(nameof(OverviewChevron));  SaveNavGroups(); }
        /// <summary>
        /// Each group's handler refreshes its computed chevron and saves all four flags; the
        /// generated setter calls it only when the value actually changes.
        /// </summary>
        partial void OnPlanningExpandedChanged(bool value)   { OnPropertyChanged(nameof(PlanningChevron));  SaveNavGroups(); }
        partial void OnInsightsExpandedChanged(bool value)   { OnPropertyChanged(nameof(InsightsChevron));  SaveNavGroups(); }
        partial void OnSystemExpandedChanged(bool value)     { OnPropertyChanged(nameof(SystemChevron));    SaveNavGroups(); }

        /// <summary>
        /// Group keys are the lowercase names also used in the saved CollapsedNavGroups list; an
        /// unknown key matches no case and changes nothing.
        /// </summary>
        [RelayCommand]
        private void ToggleNavGroup(string group)
        {
            switch (group)
            {
                case "overview":  OverviewExpanded = !OverviewExpanded;  break;
                case "planning":  PlanningExpanded = !PlanningExpanded;  break;
                case "insights":  InsightsExpanded = !InsightsExpanded;  break;
                case "system":    SystemExpanded   = !SystemExpanded;    break;
            }
        }

        /// <summary>
        /// Stores only the collapsed groups as a comma-joined list: with Planning and System
        /// collapsed it writes "planning,system", and with every group open an empty string. The
        /// DI-resolved UserSettings object is changed in place before being saved.
        /// </summary>
        private void SaveNavGroups()
        {
            if (_restoringNavGroups) return;
            try
            {
                var s = _services.GetRequiredService<UserSettings>();
                var collapsed = new System.Collections.Generic.List<string>();
                if (!OverviewExpanded)  collapsed.Add("overview");
                if (!PlanningExpanded)  collapsed.Add("planning");
                if (!InsightsExpanded)  collapsed.Add("insights");
                if (!SystemExpanded)    collapsed.Add("system");
                s.CollapsedNavGroups = string.Join(",", collapsed);
                UserSettingsService.Save(s);
            }
            catch { }
        }

        /// <summary>
        /// Inverse of SaveNavGroups: a group is expanded unless its key appears in the saved list.
        /// For "planning,system" Overview and Insights open and the other two close; a null or
        /// empty value opens all four. The finally clears the guard even if the settings lookup
        /// throws.
        /// </summary>
        private void RestoreNavGroups()
        {
            try
            {
                _restoringNavGroups = true;
                var s = _services.GetRequiredService<UserSettings>();
                // RemoveEmptyEntries drops blanks produced by an empty string or a stray comma;
                // matching afterwards is exact and case-sensitive.
                var collapsed = (s.CollapsedNavGroups ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                OverviewExpanded  = !collapsed.Contains("overview");
                PlanningExpanded  = !collapsed.Contains("planning");
                InsightsExpanded  = !collapsed.Contains("insights");
                SystemExpanded    = !collapsed.Contains("system");
            }
            catch { }
            finally { _restoringNavGroups = false; }
        }

        /// <summary>
        /// Reads the stored "Personal" or "Business" value into the static filter; anything else,
        /// including null, means All, and a failure resolving settings also falls back to All.
        /// </summary>
        private void RestoreScope()
        {
            try
            {
                var s = _services.GetRequiredService<UserSettings>();
                CurrentScopeFilter = s.ViewScope switch
                {
                    "Personal" => OwnerType.Personal,
                    "Business" => OwnerType.Business,
                    _          => null
                };
                NotifyScopeVisuals();
            }
            catch
            {
                CurrentScopeFilter = null;
            }
        }

        // ── Page title ───────────────────────────────────────────────
        [ObservableProperty] private string _pageTitle = "Dashboard";

        // ── Net worth (top bar) ──────────────────────────────────────
        [ObservableProperty] private string _netWorthDisplay   = "Calculating…";
        [ObservableProperty] private bool   _isNetWorthPositive = true;
        [ObservableProperty] private string _lastSyncDisplay    = "Never synced";
        /// <summary>
        /// True while a manual sync runs or while the background sync reports exactly "Syncing...";
        /// it also drives SyncButtonLabel.
        /// </summary>
        [ObservableProperty] private bool   _isSyncing          = false;

        // ── Dark mode ─────────────────────────────────────
        private bool _isDarkMode = false;

        // ── Sidebar quick stats ───────────────────────────────────────
        [ObservableProperty] private string _userDisplayName  = "Prilenia User";
        /// <summary>
        /// Fallback initial, kept until the constructor derives one from a saved profile name.
        /// </summary>
        [ObservableProperty] private string _userInitial      = "V";
        [ObservableProperty] private string _userStatusLine   = "Personal account";
        [ObservableProperty] private string _lastImportDisplay = "No imports yet";

        /// <summary>
        /// Icon and tooltip depend on the plain _isDarkMode field, so ToggleDarkMode raises their
        /// change notifications itself.
        /// </summary>
        public string DarkModeIcon    => _isDarkMode ? "\uE706" : "\uE708";
        public string DarkModeTooltip => _isDarkMode ? "Switch to Light Mode" : "Switch to Dark Mode";

        /// <summary>
        /// Applies the theme first, then writes only the flag through a fresh Load and Save of the
        /// settings file, so the other saved values are written back as loaded.
        /// </summary>
        [RelayCommand]
        private void ToggleDarkMode()
        {
            _isDarkMode = !_isDarkMode;
            App.SetDarkMode(_isDarkMode);
            // Also save to settings
            var s = UserSettingsService.Load();
            s.IsDarkMode = _isDarkMode;
            UserSettingsService.Save(s);
            OnPropertyChanged(nameof(DarkModeIcon));
            OnPropertyChanged(nameof(DarkModeTooltip));
        }
        /// <summary>
        /// Recomputed on each read with the current culture, giving the weekday, month name and day
        /// number without a year.
        /// </summary>
        public string TodayDisplay => DateTime.Now.ToString("dddd, MMMM d");

        // ── Overlay (modal panel) ────────────────────────────────────
        [ObservableProperty] private bool _isOverlayVisible = false;
        /// <summary>
        /// Whatever object the modal overlay shows; OpenHelp and OpenPalette check its type so
        /// their buttons act as toggles.
        /// </summary>
        [ObservableProperty] private object _overlayContent;

        // ── Nav items ────────────────────────────────────────────────
        public ObservableCollection<NavItem> CoreNavItems { get; } = new()
        {
            new("Dashboard",     "\uE80F", "dashboard"),
            new("Accounts",      "\uE8C7", "accounts"),
            new("Transactions",  "\uE8AB", "transactions"),
            new("Recurring",     "\uE8BD", "recurring"),
        };

        /// <summary>
        /// Routes in these collections must match keys in the NavigateTo switch; a route missing
        /// there would show the dashboard while this item is highlighted.
        /// </summary>
        public ObservableCollection<NavItem> PlanningNavItems { get; } = new()
        {
            new("Net Worth",        "\uE8D7", "networth"),
            new("Budgets",          "\uE8B7", "budgets"),
            new("Cash Flow",        "\uE9F3", "cashflow"),
            new("Bill Calendar",    "\uE787", "bills"),
            new("Goals",            "\uE7C1", "goals"),
            new("Debt Payoff",      "\uE8D0", "debt"),
            new("Retirement",       "\uE7BF", "retirement"),
        };

        public ObservableCollection<NavItem> SystemNavItems { get; } = new()
        {
            new("Bank Connections", "\uE968", "banksync"),
            new("Settings",         "\uE713", "settings"),
        };

        /// <summary>
        /// Standalone items outside the three collections; UpdateActiveNavItem still includes them,
        /// but NavItems does not.
        /// </summary>
        public NavItem ReportsNavItem  { get; } = new("Reports",         "\uE9F9", "reports");
        public NavItem AiNavItem       { get; } = new("Finance Advisor",  "\uE99A", "advisor");
        public NavItem AiPlannerNavItem { get; } = new("Finance Planner", "\uE7C3", "planner");

        /// <summary>
        /// Flat list of the three grouped collections only, leaving out the Reports, advisor and
        /// planner items.
        /// </summary>
        public System.Collections.Generic.IEnumerable<NavItem> NavItems =>
            CoreNavItems
                .Concat(PlanningNavItems)
                .Concat(SystemNavItems);

        // ── Constructor ──────────────────────────────────────────────
        public MainWindowViewModel(IServiceProvider services)
        {
            // Must come first: the next statement navigates, and CreateView resolves through this
            // field.
            _services = services;
            // Don't set CurrentView to null — set route first so ScrollViewer never gets null child
            SelectedNavItem = CoreNavItems[0]; // triggers NavigateTo via OnSelectedNavItemChanged

            // Load saved preferences
            var savedSettings = Prilenia.UI.Services.UserSettingsService.Load();
            // Backing fields are written directly, so no change notifications fire here, and the
            // dark-mode value only records state for the toggle; this constructor applies no
            // theme.
            _isAiEnabled = savedSettings.IsAiEnabled;
            _isDarkMode  = savedSettings.IsDarkMode;

            // Refresh the AI toggle when settings change
            AiEnabledChanged += () =>
            {
                IsAiEnabled = Prilenia.UI.Services.UserSettingsService.Load().IsAiEnabled;
            };
            // Restore saved view scope
            RestoreScope();
            // Runs under the _restoringNavGroups guard, so restoring the sidebar does not rewrite
            // the same settings. Both restores come before the NavigateTo below, which rebuilds
            // the dashboard with the saved scope in place.
            RestoreNavGroups();

            // Set initial view directly without going through command
            NavigateTo("dashboard");
            // These three are started without being awaited; the two loaders wait 1.5 s and 2 s
            // before touching the database, and the health read is synchronous.
            LoadNetWorthAfterDelayAsync();
            LoadLastImportAsync();
            RefreshDatabaseHealth();

            // The health state can change off the UI thread, so the refresh is posted to the UI
            // thread.
            DatabaseHealthService.StateChanged += () =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RefreshDatabaseHealth);
            };

            // Wire sync status to top bar
            BackgroundSyncService.SyncStatusChanged += s =>
            {
                // This handler assigns the bound properties directly without switching threads;
                // IsSyncing follows only the exact text "Syncing...", and any other status clears
                // it.
                LastSyncDisplay = s;
                IsSyncing = s == "Syncing...";
            };
            SpendingAlertService.AlertFired += alert =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Spending alerts always use the warning toast style.
                    ShowToast(alert.Message, false);
                });
            };

            // Wire folder watcher: refresh net worth after auto-import
            FolderWatcherService.ImportCompleted += result =>
            {
                // Import results are marshalled to the UI thread before touching toast and sidebar
                // state. A success shows a success toast, reloads net worth and resets the
                // last-import line; an unmatched account and any other failure each show a warning
                // toast.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (result.Success)
                    {
                        ShowToast($"✓  Imported {result.Imported} transactions from {result.FileName}", true);
                        _ = LoadNetWorthAsync();
                        LastImportDisplay = "Last import just now";
                    }
                    else if (result.NeedsAccountSelection)
                    {
                        ShowToast($"⚠  {result.FileName} - could not match account. Import it manually.", false);
                    }
                    else
                    {
                        ShowToast($"✗  {result.FileName}: {result.Message}", false);
                    }
                });
            };

            // Load user name from settings
            var settings = Prilenia.UI.Services.UserSettingsService.Load();
            // A whitespace-only name still replaces the display name but leaves the fallback
            // initial "V"; otherwise the first visible character, upper-cased, becomes the
            // initial, so leading spaces are skipped.
            if (!string.IsNullOrEmpty(settings.ProfileName))
            {
                UserDisplayName = settings.ProfileName;
                UserInitial     = settings.ProfileName.Trim().Length > 0
                    ? settings.ProfileName.Trim()[0].ToString().ToUpper() : "V";
            }

            // Update sidebar account type badge
            UserStatusLine = settings.AppMode == "Personal"
                ? "Personal Finance"
                : "Personal & Business Finance";

            // Listen for command palette navigation requests
            NavigationRequested += route => NavigateTo(route);

            // Update sidebar when AppMode changes in Settings
            SettingsViewModel.AppModeChanged += () =>
            {
                var s = Prilenia.UI.Services.UserSettingsService.Load();
                // Same rule as in the constructor, reloaded from the file on each event: only the
                // exact value "Personal" gives the personal-only badge, and anything else, null
                // included, gives the combined one.
                UserStatusLine = s.AppMode == "Personal"
                    ? "Personal Finance"
                    : "Personal & Business Finance";
            };

            // Load persisted folder watch path
            var watchPath = Prilenia.UI.Services.UserSettingsService.Load().WatchFolder;
            // An empty or missing saved path leaves FolderWatcherService's own watch folder
            // unchanged.
            if (!string.IsNullOrEmpty(watchPath))
                Prilenia.Services.FolderWatcherService.OverrideWatchFolder = watchPath;

            // Refresh net worth instantly when assets change
            NetWorthViewModel.AssetsChanged += () => LoadNetWorthAsync();

            // Check for a newer release shortly after the shell comes up,
            // so startup stays responsive. Silent on failure.
            _ = CheckForUpdatesAsync();
        }

        /// <summary>
        /// Waits two seconds, then stops early if a license exists and forbids updates, if no
        /// release info comes back, if the release is not reported newer than this assembly's
        /// version, or if the user dismissed that exact version. Otherwise the banner properties
        /// are set on the UI thread. The whole body sits inside the try, so the task discarded by
        /// the constructor ends without an exception.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                await Task.Delay(2000);
                var license = Program.LicenseInfo;
                // A null license does not block the check; only a present license with CanUpdate
                // false does.
                if (license is not null && !license.CanUpdate) return;

                var checker = new Prilenia.Services.Updates.UpdateChecker();
                var info = await checker.GetLatestAsync();
                if (info is null) return;

                var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                              ?? new Version(0, 0, 0, 0);
                if (!info.IsNewerThan(current)) return;

                var settings = UserSettingsService.Load();
                var dismissed = settings.DismissedUpdateVersion;
                // The comparison ignores case; a different version is shown again even after an
                // earlier dismissal.
                if (!string.IsNullOrEmpty(dismissed)
                    && string.Equals(dismissed, info.LatestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Null fields become empty strings, which DownloadUpdate treats as nothing to
                    // open.
                    UpdateAvailableVersion = info.LatestVersion ?? string.Empty;
                    UpdateDownloadUrl      = info.DownloadUrl ?? string.Empty;
                    UpdateReleaseNotesUrl  = info.ReleaseNotesUrl ?? string.Empty;
                    IsUpdateAvailable      = true;
                });
            }
            catch { }
        }

        [RelayCommand]
        private void DownloadUpdate()
        {
            if (string.IsNullOrWhiteSpace(UpdateDownloadUrl)) return;
            // Only an absolute http or https address is passed on; relative paths and other
            // schemes return without doing anything.
            if (!Uri.TryCreate(UpdateDownloadUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler; a failed launch is ignored.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(UpdateDownloadUrl) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Records the shown version, which CheckForUpdatesAsync compares against on later checks,
        /// and hides the banner.
        /// </summary>
        [RelayCommand]
        private void DismissUpdate()
        {
            var settings = UserSettingsService.Load();
            settings.DismissedUpdateVersion = UpdateAvailableVersion;
            UserSettingsService.Save(settings);
            IsUpdateAvailable = false;
        }

        /// <summary>
        /// Finds the newest CreatedAt among all transactions and formats it relative to now.
        /// Projecting to DateTime? makes an empty table give null, shown as "No imports yet"; a
        /// failed query shows the same text.
        /// </summary>
        private async Task LoadLastImportAsync()
        {
            try
            {
                await Task.Delay(2000);
                // A fresh scope gives this background load its own DbContext, disposed when the
                // method ends.
                using var scope = _services.CreateScope();
                var db   = scope.ServiceProvider.GetRequiredService<Prilenia.Data.AppDbContext>();
                var last = await db.Transactions
                    .OrderByDescending(t => t.CreatedAt)
                    .Select(t => (DateTime?)t.CreatedAt)
                    .FirstOrDefaultAsync();

                LastImportDisplay = last == null
                    ? "No imports yet"
                    : $"Last import {FormatRelative(last.Value)}";
            }
            catch { LastImportDisplay = "No imports yet"; }
        }

        /// <summary>
        /// Buckets by elapsed time, checked in order: 30 seconds gives "just now", 45 minutes "45m
        /// ago", 90 minutes (1.5 h) "1h ago", 30 hours "yesterday", 3.5 days "3 days ago", and
        /// seven days or more the short month-and-day form. A time in the future has a negative
        /// difference and also gives "just now".
        /// </summary>
        private static string FormatRelative(DateTime dt)
        {
            var diff = DateTime.Now - dt;
            if (diff.TotalMinutes < 2)  return "just now";
            if (diff.TotalHours   < 1)  return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours   < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays    < 2)  return "yesterday";
            if (diff.TotalDays    < 7)  return $"{(int)diff.TotalDays} days ago";
            return dt.ToString("MMM d");
        }

        private async Task LoadNetWorthAfterDelayAsync()
        {
            // DB may still be initializing — small delay then load
            await Task.Delay(1500);
            await LoadNetWorthAsync();
        }

        /// <summary>
        /// Central router used by the nav commands, the sidebar selection, scope changes, the
        /// palette and the static NavigationRequested event. It records the route first so SetScope
        /// can rebuild the same page, then swaps CurrentView, sets the title, highlights the
        /// matching nav item and starts a net-worth reload without awaiting it. Unknown routes,
        /// "dashboard" included, fall through to the dashboard in both switches.
        /// </summary>
        [RelayCommand]
        private void NavigateTo(string route)
        {
            _currentRoute = route;
            // Pages that open dialogs go through the Wire helpers to receive the shell's overlay
            // callbacks; the rest come straight from the service provider. No NavItem here carries
            // "rules" or "merchants", so no sidebar entry lights up for them.
            CurrentView = route switch
            {
                "accounts"     => WireAccounts(),
                "transactions" => WireTransactions(),
                "banksync"     => WireBankSync(),
                "budgets"      => CreateView<BudgetsViewModel>(),
                "debt"         => CreateView<DebtPayoffViewModel>(),
                "retirement"   => CreateView<RetirementViewModel>(),
                "recurring"    => CreateView<RecurringViewModel>(),
                "rules"        => CreateView<RulesViewModel>(),
                "merchants"   => CreateView<MerchantRulesViewModel>(),
                "advisor"      => CreateView<AIAdvisorViewModel>(),
                "planner"      => CreateView<AIPlannerViewModel>(),
                "reports"      => CreateView<ReportsViewModel>(),
                "cashflow"     => CreateView<CashFlowViewModel>(),
                "bills"        => CreateView<BillCalendarViewModel>(),
                "goals"        => WireGoals(),
                "settings"     => CreateView<SettingsViewModel>(),
                "networth"     => WireNetWorth(),
                _              => CreateView<DashboardViewModel>()
            };

            // The net worth page gets one extra reload 300 ms later on a thread-pool continuation,
            // besides the immediate one at the end; LoadNetWorthAsync posts its results to the UI
            // thread, so the continuation does not set bound properties directly.
            if (route == "networth")
                Task.Delay(300).ContinueWith(_ => LoadNetWorthAsync());
            // Must list the same route keys as the view switch above so the title matches the
            // page.
            PageTitle = route switch
            {
                "accounts"     => "Accounts",
                "transactions" => "Transactions",
                "banksync"     => "Bank Connections & Sync",
                "budgets"      => "Budgets",
                "debt"         => "Debt Payoff Planner",
                "retirement"   => "Retirement Planner",
                "recurring"    => "Recurring Transactions",
                "rules"        => "Auto-Categorize Rules",
                "merchants"   => "Merchant Rules",
                "advisor"      => "Finance Advisor",
                "planner"      => "Finance Planner",
                "reports"      => "Reports",
                "cashflow"     => "Cash Flow",
                "bills"        => "Bill Calendar",
                "goals"        => "Goals",
                "settings"     => "Settings",
                "networth"     => "Net Worth",
                _              => "Dashboard"
            };

            UpdateActiveNavItem(route);
            LoadNetWorthAsync();
        }

        /// <summary>
        /// Covers grouped and standalone items: exactly the items whose Route equals the given
        /// route become active and every other is cleared, so an unmatched route leaves nothing
        /// highlighted.
        /// </summary>
        private void UpdateActiveNavItem(string route)
        {
            foreach (var item in CoreNavItems.Concat(PlanningNavItems).Concat(SystemNavItems)
                .Append(ReportsNavItem).Append(AiNavItem).Append(AiPlannerNavItem))
            {
                item.IsActive = item.Route == route;
            }
        }

        /// <summary>
        /// Public entry for other code to reload the top-bar figures; unlike the internal callers
        /// it returns the task so it can be awaited.
        /// </summary>
        public Task RefreshNetWorthAsync() => LoadNetWorthAsync();

        /// <summary>
        /// One parameterless command per page, for bindings that pass no route string.
        /// </summary>
        [RelayCommand] private void NavDashboard()    => NavigateTo("dashboard");
        [RelayCommand] private void NavAccounts()     => NavigateTo("accounts");
        [RelayCommand] private void NavTransactions() => NavigateTo("transactions");
        [RelayCommand] private void NavBudgets()      => NavigateTo("budgets");
        [RelayCommand] private void NavNetWorth()     => NavigateTo("networth");
        [RelayCommand] private void NavDebt()         => NavigateTo("debt");
        [RelayCommand] private void NavReports()      => NavigateTo("reports");
        [RelayCommand] private void NavSettings()     => NavigateTo("settings");
        [RelayCommand] private void NavAiAdvisor()    => NavigateTo("advisor");
        [RelayCommand] private void NavRecurring()    => NavigateTo("recurring");
        [RelayCommand] private void NavCashFlow()     => NavigateTo("cashflow");
        [RelayCommand] private void NavBills()        => NavigateTo("bills");
        [RelayCommand] private void NavGoals()        => NavigateTo("goals");
        [RelayCommand] private void NavRetirement()   => NavigateTo("retirement");
        [RelayCommand] private void NavAiPlanner()    => NavigateTo("planner");
        [RelayCommand] private void NavBankSync()     => NavigateTo("banksync");

        /// <summary>
        /// If Transactions is already showing, its add command runs at once. Otherwise the page is
        /// opened and the command retried 150 ms later on the UI thread; the type check is repeated
        /// there, so if the view changed meanwhile nothing is added.
        /// </summary>
        [RelayCommand]
        private void QuickAddTransaction()
        {
            if (CurrentView is TransactionsViewModel vm)
                vm.AddTransactionCommand.Execute(null);
            else
            {
                NavigateTo("transactions");
                Task.Delay(150).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (CurrentView is TransactionsViewModel transactions)
                        transactions.AddTransactionCommand.Execute(null);
                }));
            }
        }

        [RelayCommand]
        private void QuickSync()
        {
            // Same path as the Sync Banks button, including the review-filtered Transactions page
            // afterwards.
            SyncBanksCommand.Execute(null);
        }

        [RelayCommand]
        private void OpenHelp()
        {
            // A second press while help is open closes it instead of replacing it.
            if (OverlayContent is HelpViewModel) { HideOverlay(); return; }
            ShowOverlay(new HelpViewModel
            {
                CloseRequested     = HideOverlay,
                FullGuideRequested = () =>
                {
                    HideOverlay();
                    NavigateTo("settings");
                    // Set after NavigateTo so it lands on the settings view model that navigation
                    // just installed.
                    if (CurrentView is SettingsViewModel s) s.ActiveSection = "Help";
                }
            });
        }

        [RelayCommand]
        private void OpenPalette()
        {
            // Same toggle rule as OpenHelp: pressing again while the palette is open closes it.
            if (OverlayContent is CommandPaletteViewModel) { HideOverlay(); return; }
            // The palette gets a DbContext factory plus callbacks into this shell for navigation,
            // quick add, sync and the license dialog, so its actions run the same paths as the
            // sidebar and top bar.
            var vm = new CommandPaletteViewModel(
                _services.GetRequiredService<IDbContextFactory<Data.AppDbContext>>(),
                route => NavigateTo(route),
                () => QuickAddTransactionCommand.Execute(null),
                () => QuickSyncCommand.Execute(null),
                () => Prilenia.UI.Services.LicenseDialogLauncher.ShowAsync())
            {
                CloseRequested = HideOverlay
            };
            // Shown before PopulateAsync starts, and that call is not awaited, so the panel opens
            // while its entries load.
            ShowOverlay(vm);
            vm.PopulateAsync();
        }

        /// <summary>
        /// Every page resolves from the root provider; whether a call returns a new or a shared
        /// instance depends on its registration.
        /// </summary>
        private T CreateView<T>() where T : ObservableObject => _services.GetRequiredService<T>();

        /// <summary>
        /// Net worth is the sum of active account balances plus, only under the All scope, the
        /// value of active assets; cash on hand sums the Checking and Savings balances. Any error
        /// leaves the previous text in place, which is "Calculating…" until a load succeeds.
        /// </summary>
        private async Task LoadNetWorthAsync()
        {
            try
            {
                using var scope = _services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();

                // Fetch active account balances, applying the global owner-type
                // scope filter in one place.
                var scopeFilter = CurrentScopeFilter;
                // The filter was read once into scopeFilter so the account filter and the asset
                // decision use the same value even if the scope changes mid-load; the owner filter
                // is applied in memory after the projected rows are fetched.
                var accounts = await db.Accounts
                    .Where(a => a.IsActive)
                    .Select(a => new { a.Balance, a.AccountType, a.OwnerType })
                    .ToListAsync();
                if (scopeFilter.HasValue)
                    accounts = accounts.Where(a => a.OwnerType == scopeFilter.Value).ToList();

                var accountsTotal = accounts.Sum(a => a.Balance);
                var cash          = accounts
                    .Where(a => a.AccountType == AccountType.Checking || a.AccountType == AccountType.Savings)
                    .Sum(a => a.Balance);

                var assetsTotal = 0m;
                if (!scopeFilter.HasValue)
                {
                    // Assets have no OwnerType field; if a scope filter is active, only
                    // account balances are included.
                    try
                    {
                        // A failure reading assets leaves assetsTotal at zero, so the
                        // accounts-only figure is still shown.
                        var allAssets = await db.Assets.Where(a => a.IsActive).ToListAsync();
                        foreach (var a in allAssets)
                        {
                            assetsTotal += a.Value;
                        }
                    }
                    catch { }
                }

                var net = accountsTotal + assetsTotal;
                // The sign goes before the currency symbol and the amount is rounded to whole
                // units, so -1234.6 shows as "-$1,235" in an English culture; cash keeps two
                // decimals, so 2500 shows as "$2,500.00".
                var display    = $"{(net < 0 ? "-" : "")}${Math.Abs(net):N0}";
                var positive   = net >= 0;
                var cashDisplay = $"{(cash < 0 ? "-" : "")}${Math.Abs(cash):N2}";

                // Assignments are marshalled to the UI thread because some callers, such as the
                // delayed reload in NavigateTo, run on thread-pool threads.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    NetWorthDisplay    = display;
                    IsNetWorthPositive = positive;
                    CashOnHandDisplay  = cashDisplay;
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Manual sync pipeline: run the bank sync, apply categorisation rules, clear the review
        /// flag on flagged rows that now have a category, check spending alerts, reload net worth,
        /// then open Transactions filtered to rows still needing review. An exception from the sync
        /// itself leaves the method, while failures in the post-sync steps are swallowed; IsSyncing
        /// is cleared in finally either way.
        /// </summary>
        [RelayCommand]
        private async Task SyncBanksAsync()
        {
            IsSyncing = true;
            try
            {
                // The scope, and everything resolved from it, is disposed when the method ends,
                // after the navigation below.
                using var scope = _services.CreateScope();
                var sync = scope.ServiceProvider.GetRequiredService<BackgroundSyncService>();
                await sync.RunSyncAsync();

                // Apply rules, then clear NeedsReview on any flagged transaction
                // that now has a category assigned -> it's reviewed.
                // Everything else stays flagged so the user sees exactly what's unconfirmed.
                try
                {
                    var rules = scope.ServiceProvider.GetRequiredService<Prilenia.Services.TransactionRulesService>();
                    await rules.ApplyRulesAsync();
                    var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
                    var flagged = await db.Transactions
                        .Where(t => t.NeedsReview && t.CategoryId != null)
                        .ToListAsync();
                    // SaveChangesAsync is skipped when no row was flagged.
                    if (flagged.Count > 0)
                    {
                        foreach (var t in flagged) t.NeedsReview = false;
                        await db.SaveChangesAsync();
                    }
                    // Budgets are checked once the rules have put synced rows in their categories.
                    await new Prilenia.Services.SpendingAlertService(db).CheckAsync();
                }
                catch { }

                await LoadNetWorthAsync();
                // Navigation comes first because it installs the view model whose
                // ShowOnlyNeedsReview is then switched on.
                NavigateTo("transactions");
                // Show only what needs review so the user sees what's left
                if (CurrentView is TransactionsViewModel vm)
                    vm.ShowOnlyNeedsReview = true;
            }
            finally
            {
                IsSyncing = false;
            }
        }

        // ── Overlay show/hide ────────────────────────────────────────
        public void ShowOverlay(object content)
        {
            // Content is set before visibility so the panel has something to show when it appears;
            // HideOverlay reverses the order.
            OverlayContent = content;
            IsOverlayVisible = true;
        }
        public void HideOverlay()
        {
            IsOverlayVisible = false;
            OverlayContent = null;
        }

        // ── ViewModel wiring ─────────────────────────────────────────
        private AccountsViewModel WireAccounts()
        {
            // Hands the shell's overlay methods to the page so its dialogs appear in the shared
            // modal area; WireTransactions, WireNetWorth and WireGoals do the same for their
            // pages.
            var vm = _services.GetRequiredService<AccountsViewModel>();
            vm.ShowOverlay = ShowOverlay;
            vm.HideOverlay = HideOverlay;
            return vm;
        }

        private TransactionsViewModel WireTransactions()
        {
            var vm = _services.GetRequiredService<TransactionsViewModel>();
            vm.ShowOverlay = ShowOverlay;
            vm.HideOverlay = HideOverlay;
            return vm;
        }

        private NetWorthViewModel WireNetWorth()
        {
            var vm = _services.GetRequiredService<NetWorthViewModel>();
            vm.ShowOverlay = ShowOverlay;
            vm.HideOverlay = HideOverlay;
            return vm;
        }

        private GoalsViewModel WireGoals()
        {
            var vm = _services.GetRequiredService<GoalsViewModel>();
            vm.ShowOverlay = ShowOverlay;
            vm.HideOverlay = HideOverlay;
            return vm;
        }

        private BankConnectionsViewModel WireBankSync()
        {
            var vm = _services.GetRequiredService<BankConnectionsViewModel>();
            vm.PickFileAsync = async (filters) =>
            {
                await Task.CompletedTask;
                return null!; // handled by BankSyncView directly
            };
            return vm;
        }
        // ── Toast notification ──────────────────────────────────────
        [ObservableProperty] private string _toastMessage    = string.Empty;
        [ObservableProperty] private bool   _isToastVisible  = false;
        /// <summary>
        /// ShowToast swaps this between the success and warning colours.
        /// </summary>
        [ObservableProperty] private string _toastBackground = "#1A7A3C";

        /// <summary>
        /// One-shot timer for the currently visible toast, replaced on each ShowToast.
        /// </summary>
        private Timer? _toastTimer;

        /// <summary>
        /// Each call restarts the five-second countdown: the previous timer is disposed first, so a
        /// toast shown at 0 s followed by another at 3 s stays up until 8 s instead of vanishing at
        /// 5 s. The timer callback runs on a thread-pool thread, so the hide is posted to the UI
        /// thread, and the infinite period makes it fire once.
        /// </summary>
        public void ShowToast(string message, bool isSuccess = true)
        {
            ToastMessage    = message;
            ToastBackground = isSuccess ? "#1A7A3C" : "#B45309";
            IsToastVisible  = true;
            _toastTimer?.Dispose();
            _toastTimer = new Timer(_ =>
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => IsToastVisible = false),
                null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Recomputed from IsNetWorthPositive; OnIsNetWorthPositiveChanged raises its notification.
        /// </summary>
        public string NetWorthColor => IsNetWorthPositive ? "#1A7A3C" : "#C0392B";

        // ── Cash on hand (checking + savings), shown above net worth ──
        [ObservableProperty] private string _cashOnHandDisplay = "Calculating…";

        // ── Database recovery banner ─────────────────────────────────
        [ObservableProperty] private bool _isDatabaseCorrupted;
        [ObservableProperty] private string _databaseRecoveryMessage = string.Empty;

        /// <summary>
        /// Copies the static health state into bound properties; the message is cleared whenever
        /// the database is not flagged, so an old message does not linger.
        /// </summary>
        public void RefreshDatabaseHealth()
        {
            IsDatabaseCorrupted     = DatabaseHealthService.IsCorrupted;
            DatabaseRecoveryMessage = IsDatabaseCorrupted
                ? DatabaseHealthService.RecoveryMessage
                : string.Empty;
        }

        [RelayCommand]
        private void OpenSettingsForRecovery()
        {
            // Goes through the static event rather than calling NavigateTo directly, so every
            // subscribed shell instance, this one included, opens Settings.
            NavigationRequested?.Invoke("settings");
        }

        public string SyncButtonLabel => IsSyncing ? "Syncing..." : "Sync Banks";
        /// <summary>
        /// The generated setters call these hooks so the computed label and colour refresh together
        /// with their source values.
        /// </summary>
        partial void OnIsSyncingChanged(bool value) => OnPropertyChanged(nameof(SyncButtonLabel));
        partial void OnIsNetWorthPositiveChanged(bool value) => OnPropertyChanged(nameof(NetWorthColor));

        // ── Route memory ─────────────────────────────────────────────
        private string _currentRoute = "dashboard";

        // ── Update banner ─────────────────────────────────────────────────
        [ObservableProperty] private bool _isUpdateAvailable;
        /// <summary>
        /// Filled by CheckForUpdatesAsync; DismissUpdate saves this version string so later checks
        /// skip it.
        /// </summary>
        [ObservableProperty] private string _updateAvailableVersion = string.Empty;
        [ObservableProperty] private string _updateDownloadUrl      = string.Empty;
        [ObservableProperty] private string _updateReleaseNotesUrl  = string.Empty;
    }
}
