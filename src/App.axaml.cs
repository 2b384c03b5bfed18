/*
 * Starts the desktop program: it loads the user settings, applies the theme, builds the container,
 * creates the database schema and runs the start backup, then opens the main window. BuildServices
 * picks SQLite or PostgreSQL from the settings and registers the contexts, services and page view
 * models. The static Services property keeps the result for the rest of the program. On window
 * close and on exit the settings are read again from disk, so the saved size and the exit backup
 * follow what changed during the session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Services;
using Prilenia.UI.Services;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;

namespace Prilenia.UI;

public partial class App : Application
{
    /// <summary>
    /// Set once in OnFrameworkInitializationCompleted, and stays null under any lifetime other than
    /// the classic desktop one.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Before an Application exists, Current is null and the call does nothing.
    /// </summary>
    public static void SetDarkMode(bool isDark)
    {
        if (Current is { } app)
            app.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    // ── Service container ──
    public static ServiceProvider BuildServices(UserSettings settings)
    {
        var connection = UserSettingsService.GetConnectionString(settings);
        var network = settings.DatabaseMode == DatabaseMode.Network;
        // Dates save on PostgreSQL as they do on SQLite: plain timestamps, whatever their Kind.
        if (network) AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // The context and the factory share this one configuration, so both reach the same
        // database.
        void Configure(DbContextOptionsBuilder o)
        {
            if (network) o.UseNpgsql(connection); else o.UseSqlite(connection);
        }

        var services = new ServiceCollection();
        // Page view models are resolved from the root, so each resolve gets a context of its own: a page
        // opened later reads what an import or a sync saved through another context since, and two
        // pages loading at once (the start makes two dashboards) never share one.
        services.AddDbContext<AppDbContext>(Configure, ServiceLifetime.Transient, ServiceLifetime.Singleton);
        services.AddDbContextFactory<AppDbContext>(Configure);
        // A factory registration: each resolve calls Load again, so a consumer gets the settings
        // as saved at that moment, not as read at start.
        services.AddTransient(_ => UserSettingsService.Load());
        // One HttpClient for the whole process.
        services.AddSingleton<HttpClient>();

        // A scoped service gets one instance per scope; FolderWatcherService creates a scope for
        // each file and takes SpendingAlertService from it.
        services.AddScoped<RecurringDetectionService>();
        services.AddTransient<GoalsService>();
        services.AddScoped<TransactionRulesService>();
        services.AddScoped<BackgroundSyncService>();
        services.AddScoped<SpendingAlertService>();
        services.AddSingleton<FolderWatcherService>();

        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<AccountsViewModel>();
        services.AddTransient<TransactionsViewModel>();
        services.AddTransient<NetWorthViewModel>();
        services.AddTransient<GoalsViewModel>();
        services.AddTransient<BankConnectionsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<BudgetsViewModel>();
        services.AddTransient<DebtPayoffViewModel>();
        services.AddTransient<RetirementViewModel>();
        services.AddTransient<RecurringViewModel>();
        services.AddTransient<RulesViewModel>();
        services.AddTransient<MerchantRulesViewModel>();
        services.AddTransient<AIAdvisorViewModel>();
        services.AddTransient<AIPlannerViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<CashFlowViewModel>();
        services.AddTransient<BillCalendarViewModel>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Creates the schema of a new database. A damaged local file marks the database corrupted,
    /// and the program still opens with the recovery banner.
    /// </summary>
    public static void InitializeDatabase(IServiceProvider services, UserSettings settings)
    {
        try
        {
            // EnsureCreated builds the schema and the seed categories only when the database
            // doesn't exist yet. It leaves an existing database as it is.
            using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            db.Database.EnsureCreated();
        }
        catch (Exception ex) when (DatabaseHealthService.IsCorruptionException(ex))
        {
            // Only SQLite errors 11 and 26 reach here; any other failure propagates out of
            // start-up.
            var file = UserSettingsService.GetDatabaseFile(settings);
            DatabaseHealthService.MarkCorrupted(
                $"The database file {file} is damaged or is not a database ({ex.Message}). " +
                "To restore a backup, close the program and copy one from the Backups folder shown in Settings over this file.");
        }
    }

    // ── Start ──
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = UserSettingsService.Load();
            SetDarkMode(settings.IsDarkMode);
            Services = BuildServices(settings);
            // Must follow BuildServices, since it takes the context factory from the container.
            InitializeDatabase(Services, settings);
            // Runs after the schema exists; Network mode has no local file to copy.
            if (settings.DatabaseMode == DatabaseMode.Local) DatabaseBackupService.Run(settings, onExit: false);
            if (settings.AutoImportEnabled) Services.GetRequiredService<FolderWatcherService>().Start();

            var window = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>(),
                Width = settings.WindowWidth,
                Height = settings.WindowHeight,
            };
            // Reloads the settings rather than using the start copy, so a RememberWindow or other
            // change made in this session is honoured and Save doesn't overwrite it.
            window.Closing += (_, _) =>
            {
                var s = UserSettingsService.Load();
                if (!s.RememberWindow) return;
                s.WindowWidth = window.Width;
                s.WindowHeight = window.Height;
                UserSettingsService.Save(s);
            };
            // Also uses the settings as saved now: turning auto-backup off or switching to Network
            // mode in this session takes effect here.
            desktop.Exit += (_, _) =>
            {
                var s = UserSettingsService.Load();
                if (s.DatabaseMode == DatabaseMode.Local) DatabaseBackupService.Run(s, onExit: true);
            };
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
