/*
 * Exercises the Settings page, the net-worth page, database recovery, automatic backups, an
 * optional PostgreSQL mode and the loading of page views. Several cases build the container
 * through App.BuildServices and App.InitializeDatabase rather than the test container. Backup
 * checks look in the Backups folder beside the settings file for files named after the database
 * file's stem. Sorted by name, and with a timestamp in each name, they run oldest first.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.Services;
using Prilenia.UI;
using Prilenia.UI.Services;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;

namespace Prilenia.Tests;

// Containers that made a MainWindowViewModel stay undisposed: its static-event handlers outlive the test.
public class SettingsPageTests
{
    [AvaloniaFact]
    public void Settings_switches_are_saved_and_reach_the_main_window()
    {
        var services = TestSupport.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var modeChanges = 0;
        Action onMode = () => modeChanges++;
        // AppModeChanged is static, so the handler is removed in finally to keep it from counting
        // in later tests.
        SettingsViewModel.AppModeChanged += onMode;
        try
        {
            // The help panel's full guide opens Settings on its Help section.
            main.OpenHelpCommand.Execute(null);
            ((HelpViewModel)main.OverlayContent).OpenFullGuideCommand.Execute(null);
            var vm = Assert.IsType<SettingsViewModel>(main.CurrentView);
            Assert.True(vm.IsHelpSection);
            // The import folder defaults to an Import folder beside the settings file.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(UserSettingsService.SettingsPath)!, "Import"), vm.ImportFolder);

            // Index 0 is Personal mode. The change is saved at once, raises the static event once
            // and updates the main window's status line.
            vm.AppModeIndex = 0;
            Assert.Equal(1, modeChanges);
            Assert.Equal("Personal", UserSettingsService.Load().AppMode);
            Assert.Equal("Personal Finance", main.UserStatusLine);

            // Also saved at once and picked up by the main window.
            vm.IsAiEnabled = false;
            Assert.False(UserSettingsService.Load().IsAiEnabled);
            Assert.False(main.IsAiEnabled);
        }
        finally { SettingsViewModel.AppModeChanged -= onMode; }
    }

    [AvaloniaFact]
    public async Task Net_worth_totals_accounts_and_assets_as_the_top_bar_does()
    {
        var services = TestSupport.NewServices();
        var db = services.GetRequiredService<AppDbContext>();
        // Closed is inactive and left out, so three accounts remain. Shop is business-owned, which
        // matters for the scope check below.
        db.Accounts.AddRange(
            new Account { Name = "Checking", Balance = 1000m },
            new Account { Name = "Card", AccountType = AccountType.CreditCard, Balance = -300m },
            new Account { Name = "Shop", OwnerType = OwnerType.Business, Balance = 500m },
            new Account { Name = "Closed", Balance = 9999m, IsActive = false });
        // BTC is valued at 0.5 × 40,000 = 20,000, with its live price taking over from
        // CurrentValue. ETH has no live price and keeps 700. Sold is inactive.
        db.Assets.AddRange(
            new Asset { Name = "BTC", AssetType = AssetType.Cryptocurrency, CurrentValue = 1m, CryptoQty = 0.5m, LivePrice = 40000m },
            new Asset { Name = "ETH", AssetType = AssetType.Cryptocurrency, CurrentValue = 700m, CryptoQty = 2m },
            new Asset { Name = "Car", AssetType = AssetType.Other, CurrentValue = 5000m },
            new Asset { Name = "Sold", AssetType = AssetType.Other, CurrentValue = 8888m, IsActive = false });
        await db.SaveChangesAsync();

        var main = services.GetRequiredService<MainWindowViewModel>();
        var vm = services.GetRequiredService<NetWorthViewModel>();
        await vm.LoadAsync();
        Assert.Equal(3, vm.Accounts.Count);
        // Listed by value, highest first, rather than in insertion order.
        Assert.Equal(["$20,000.00", "$5,000.00", "$700.00"], vm.Assets.Select(a => a.ValueDisplay));
        // Total assets are the positive accounts plus assets: 1,000 + 500 + 20,000 + 700 + 5,000 =
        // 27,200. Debt is the card's 300, so net worth is 26,900, shown with no cents.
        Assert.Equal("$27,200", vm.TotalAssets);
        Assert.Equal("$300", vm.TotalDebt);
        Assert.Equal("$26,900", vm.NetWorth);
        await main.RefreshNetWorthAsync();
        // The top bar's figure must match the page.
        Assert.Equal(vm.NetWorth, main.NetWorthDisplay);

        // A scope counts its own accounts and no assets.
        main.SetScopeCommand.Execute("personal");
        try
        {
            await vm.LoadAsync();
            Assert.Equal(2, vm.Accounts.Count);
            Assert.Empty(vm.Assets);
            Assert.Equal("$700", vm.NetWorth);
        }
        finally { main.SetScopeCommand.Execute("all"); }
    }

    [AvaloniaFact]
    public async Task A_corrupt_database_opens_with_the_recovery_banner()
    {
        var settings = TestSupport.NewSettings();
        var file = UserSettingsService.GetDatabaseFile(settings);
        // 4,096 bytes of text are not a SQLite database, so initialising reports the file as
        // damaged.
        File.WriteAllText(file, new string('x', 4096));
        var services = App.BuildServices(settings);
        App.InitializeDatabase(services, settings);
        // RecoveryMessage is static and names the damaged file.
        Assert.Contains(file, DatabaseHealthService.RecoveryMessage);
        DatabaseBackupService.Run(settings, onExit: false); // a damaged file is not backed up

        // The dashboard's own failed load marks it again, with the bare SQLite message.
        var main = services.GetRequiredService<MainWindowViewModel>();
        Assert.True(main.IsDatabaseCorrupted);
        Assert.Contains(file, main.DatabaseRecoveryMessage);
        Assert.Empty(Backups(file));
        main.NavNetWorthCommand.Execute(null); // the page stays up and shows the recovery message
        // LoadError takes the same message the main window shows.
        await Assert.IsType<NetWorthViewModel>(main.CurrentView).LoadAsync();
        Assert.Equal(main.DatabaseRecoveryMessage, ((NetWorthViewModel)main.CurrentView).LoadError);
        // The recovery command opens Settings on the damaged file.
        main.OpenSettingsForRecoveryCommand.Execute(null);
        Assert.Equal(file, Assert.IsType<SettingsViewModel>(main.CurrentView).DatabaseFile);
    }

    [Fact]
    public void Backups_follow_the_interval_count_and_exit_settings()
    {
        var settings = TestSupport.NewSettings();
        // Keep at most three backups.
        settings.AutoBackupKeepCount = 3;
        var file = UserSettingsService.GetDatabaseFile(settings);
        DatabaseBackupService.Run(settings, onExit: false);
        Assert.Empty(Backups(file)); // no file, no backup

        // Build and initialise to create the seeded database file, then dispose the container.
        using (var services = App.BuildServices(settings)) App.InitializeDatabase(services, settings);
        var folder = Path.Combine(Path.GetDirectoryName(UserSettingsService.SettingsPath)!, "Backups");
        Directory.CreateDirectory(folder);
        // Three fake backups dated 5, 4 and 3 days back, named like real ones: database stem,
        // dash, timestamp, .db.
        foreach (var days in new[] { 5, 4, 3 })
            File.WriteAllText(Path.Combine(folder,
                $"{Path.GetFileNameWithoutExtension(file)}-{DateTime.Now.AddDays(-days):yyyyMMdd-HHmmss-fff}.db"), "old");

        DatabaseBackupService.Run(settings, onExit: false); // newest is 3 days old: due
        DatabaseBackupService.Run(settings, onExit: false); // newest is new: not due
        DatabaseBackupService.Run(settings, onExit: true);  // exit backups are off
        // The due run added one real backup and trimmed the oldest fake to stay at three.
        var kept = Backups(file);
        Assert.Equal(3, kept.Length);
        Assert.Equal(2, kept.Count(b => File.ReadAllText(b) == "old")); // the 5-day one went
        // The newest backup sorts last and opens as a database with the 10 seeded categories.
        // Pooling=False leaves no pooled connection on the file after the context is disposed.
        using (var copy = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                   .UseSqlite($"Data Source={kept[^1]};Pooling=False").Options))
            Assert.Equal(10, copy.Categories.Count());

        // With exit backups on, the exit run adds another backup and trimming removes the 4-day
        // fake, leaving only the 3-day one.
        settings.AutoBackupOnExit = true;
        DatabaseBackupService.Run(settings, onExit: true);
        Assert.Equal(3, Backups(file).Length);
        Assert.Single(Backups(file), b => File.ReadAllText(b) == "old");

        // With backups disabled, the exit run adds nothing, so one fake still remains.
        settings.AutoBackupEnabled = false;
        DatabaseBackupService.Run(settings, onExit: true);
        Assert.Single(Backups(file), b => File.ReadAllText(b) == "old");
    }

    [AvaloniaFact]
    public async Task Network_mode_round_trips_a_transaction_on_PostgreSQL_and_starts_on_it()
    {
        var pg = Environment.GetEnvironmentVariable("PRILENIA_TEST_PG");
        // Runs only when a PostgreSQL connection string is given; otherwise the test returns and
        // passes.
        if (string.IsNullOrEmpty(pg)) return;
        var settings = new UserSettings { DatabaseMode = DatabaseMode.Network, NetworkConnection = pg };
        var services = App.BuildServices(settings);
        var factory = services.GetRequiredService<IDbContextFactory<AppDbContext>>();
        // Drop any database left by an earlier run, then let InitializeDatabase create it afresh.
        using (var db = factory.CreateDbContext()) db.Database.EnsureDeleted();
        App.InitializeDatabase(services, settings);

        // A local time with hours and minutes, so the check covers whether the stored date comes
        // back equal.
        var date = new DateTime(2024, 3, 15, 14, 30, 0, DateTimeKind.Local);
        using (var db = factory.CreateDbContext())
        {
            db.Transactions.Add(new Transaction
            {
                Account = new Account { Name = "Checking" }, TransactionDate = date, Amount = -12.34m,
                Description = "Coffee", CategoryId = 4, CreatedAt = DateTime.Now,
            });
            db.SaveChanges();
        }
        using (var db = factory.CreateDbContext())
        {
            var t = db.Transactions.Single();
            Assert.Equal(date, t.TransactionDate);
            Assert.Equal(-12.34m, t.Amount);
        }

        // The start makes two dashboards at once; neither may trip over the other's queries.
        var dashboard = (DashboardViewModel)services.GetRequiredService<MainWindowViewModel>().CurrentView;
        // Wait up to 100 × 50 ms = 5 s for the dashboard's load to finish.
        for (var i = 0; i < 100 && dashboard.IsLoading; i++) await Task.Delay(50);
        Assert.Equal("", dashboard.LoadError);
        Assert.Single(dashboard.Accounts);
    }

    [AvaloniaFact]
    public void Pages_load_their_views()
    {
        var services = TestSupport.NewServices();
        // Each view is hosted in its own window, shown and closed, so construction and first
        // layout run and any exception fails the test. Only Settings and Net Worth are given a
        // data context.
        foreach (var view in new UserControl[]
                 {
                     new BudgetsView(), new DebtPayoffView(), new RecurringView(), new ReportsView(),
                     new RetirementView(), new AIAdvisorView(),
                     new SettingsView { DataContext = new SettingsViewModel() },
                     new NetWorthView { DataContext = services.GetRequiredService<NetWorthViewModel>() },
                 })
        {
            var window = new Window { Content = view };
            window.Show();
            window.Close();
        }
    }

    private static string[] Backups(string dbFile)
    {
        var folder = Path.Combine(Path.GetDirectoryName(UserSettingsService.SettingsPath)!, "Backups");
        // Returns an empty array when no backup has created the folder yet.
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(dbFile) + "-*").Order().ToArray()
            : [];
    }
}
