/*
 * Runs bank sync, dropped and manually chosen CSV imports, and budget alerts from start to end,
 * using services from TestSupport.NewServices. Bank feeds come from a small loopback HTTP server.
 * Sync status, import results and spending alerts arrive through static events. Each test
 * subscribes to them inside try and unsubscribes in finally, so its handlers don't outlive the
 * test. The checks read through fresh scopes so they see stored values rather than entities
 * already loaded into the seeding context.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.Services;
using Prilenia.UI;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Prilenia.Tests;

public class BankSyncTests
{
    // ── A bank aggregator on a free loopback port: /good/accounts serves Json, anything else fails ──
    private sealed class Bank : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// A plain field read on every request, so a test can swap the feed between syncs.
        /// </summary>
        public string Json = "";
        public readonly string Url;

        public Bank()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped straight away so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener requires a prefix that ends in "/".
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are served one at a time until the listener closes.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    // A connection whose access URL is Url + "good" gets 200 and Json. Any other
                    // path, such as Url + "acme", gets 500 with "down".
                    var good = ctx.Request.Url!.AbsolutePath == "/good/accounts";
                    ctx.Response.StatusCode = good ? 200 : 500;
                    var body = Encoding.UTF8.GetBytes(good ? Json : "down");
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// acc-2 reuses transaction id "t1", so transaction ids are unique only within an account. The
    /// sync must keep both rows, which gives 3 in total. acc-2's type "mystery" must still end up
    /// as Checking.
    /// </summary>
    private static string Feed(decimal balance) => $$"""
        {"accounts":[
          {"id":"acc-1","name":"Everyday","institution":"First Bank","type":"savings","balance":{{balance}},
           "transactions":[{"id":"t1","date":"2025-03-01","amount":-12.5,"description":"Coffee","merchant":"Bean"},
                           {"id":"t2","date":"2025-03-02","amount":1000,"description":"Pay","merchant":null}]},
          {"id":"acc-2","name":"Card","institution":"First Bank","type":"mystery","balance":-40,
           "transactions":[{"id":"t1","date":"2025-03-03","amount":-40,"description":"Books","merchant":"Shop"}]}]}
        """;

    [Fact]
    public async Task Sync_adds_accounts_and_new_transactions_and_names_a_failing_connection()
    {
        using var bank = new Bank { Json = Feed(500) };
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        // An account already known by its external id is updated, not duplicated.
        db.Accounts.Add(new Account { Name = "Old name", ExternalId = "acc-1", Balance = 1 });
        db.BankConnections.AddRange(
            new BankConnection { Name = "Good", AccessUrl = bank.Url + "good" },
            new BankConnection { Name = "Acme", AccessUrl = bank.Url + "acme" });
        await db.SaveChangesAsync();

        var statuses = new List<string>();
        Action<string> onStatus = statuses.Add;
        BackgroundSyncService.SyncStatusChanged += onStatus;
        try
        {
            // Each run resolves the service from its own scope, as separate syncs do.
            async Task Sync()
            {
                using var scope = sp.CreateScope();
                await scope.ServiceProvider.GetRequiredService<BackgroundSyncService>().RunSyncAsync();
            }

            await Sync();
            // Exactly two statuses are reported: one at the start, and one at the end that names
            // the connection that failed.
            Assert.Equal(2, statuses.Count);
            Assert.Equal("Syncing...", statuses[0]);
            Assert.StartsWith("Last sync ", statuses[1]);
            Assert.EndsWith(" · Acme failed", statuses[1]);

            using var check = sp.CreateScope();
            var cdb = check.ServiceProvider.GetRequiredService<AppDbContext>();
            var good = await cdb.BankConnections.SingleAsync(c => c.Name == "Good");
            // Only the connection that answered gets a sync time.
            Assert.NotNull(good.LastSyncedAt);
            Assert.Null((await cdb.BankConnections.SingleAsync(c => c.Name == "Acme")).LastSyncedAt);
            // Ordering by ExternalId gives acc-1 and then acc-2. Both accounts link to the Good
            // connection, and acc-1 was updated rather than added again.
            var accounts = await cdb.Accounts.OrderBy(a => a.ExternalId).ToListAsync();
            Assert.Equal(2, accounts.Count);
            Assert.All(accounts, a => Assert.Equal(good.Id, a.BankConnectionId));
            Assert.Equal(500m, accounts[0].Balance);
            Assert.Equal(AccountType.Checking, accounts[1].AccountType);
            var txs = await cdb.Transactions.ToListAsync();
            Assert.Equal(3, txs.Count);
            // Every synced row is flagged for review, and the feed's merchant is stored as
            // MerchantName.
            Assert.All(txs, t => Assert.True(t.NeedsReview));
            Assert.Equal("Bean", txs.Single(t => t.Description == "Coffee").MerchantName);

            // The same feed again adds nothing; the new balance is taken.
            bank.Json = Feed(750);
            statuses.Clear();
            await Sync();
            Assert.Equal("Syncing...", statuses[0]);
            using var again = sp.CreateScope();
            var adb = again.ServiceProvider.GetRequiredService<AppDbContext>();
            // With the same ids, the counts stay at 3 transactions and 2 accounts. Only the
            // balance moves, to 750.
            Assert.Equal(3, await adb.Transactions.CountAsync());
            Assert.Equal(2, await adb.Accounts.CountAsync());
            Assert.Equal(750m, (await adb.Accounts.SingleAsync(a => a.ExternalId == "acc-1")).Balance);
        }
        finally { BackgroundSyncService.SyncStatusChanged -= onStatus; }
    }

    [Fact]
    public async Task Dropped_csv_files_import_into_the_named_account_or_report_why_not()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        var account = new Account { Name = "Checking", Balance = 100 };
        var now = DateTime.Now;
        // A budget for the current month with a Health envelope of 10. The PHARMA rule puts
        // matching rows into category 10.
        var budget = new Budget { Year = now.Year, Month = now.Month, OwnerType = OwnerType.Personal };
        db.AddRange(account, budget, new TransactionRule { MatchText = "PHARMA", CategoryId = 10 });
        await db.SaveChangesAsync();
        // A fixed id keeps this envelope's once-a-month alert apart from the envelopes in the
        // other tests.
        db.BudgetEnvelopes.Add(new BudgetEnvelope { Id = 903, BudgetId = budget.Id, CategoryId = 10, AllocatedAmount = 10 }); // Health
        await db.SaveChangesAsync();

        // A new folder for each run, so files from earlier runs are never picked up.
        var folder = Path.Combine(TestSupport.Root, Guid.NewGuid().ToString("N"));
        // There is one completion per file name. Asynchronous continuations keep the test's code
        // off the thread that raises the event.
        var results = new Dictionary<string, TaskCompletionSource<ImportResult>>();
        foreach (var f in new[] { "my checking 1.csv", "checking 2.csv", "savings.csv", "checking bad.csv", "checking 3.csv" })
            results[f] = new TaskCompletionSource<ImportResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Notices and alerts in the order the toast shows them; the last one shown stays.
        var shown = new List<string>();
        var alerted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<ImportResult> onImport = r => { shown.Add(r.FileName); results[r.FileName].TrySetResult(r); };
        Action<SpendingAlert> onAlert = a => { shown.Add(a.Message); alerted.TrySetResult(); };
        FolderWatcherService.ImportCompleted += onImport;
        SpendingAlertService.AlertFired += onAlert;
        // The folder override must be in place before Start, which creates the folder.
        FolderWatcherService.OverrideWatchFolder = folder;
        try
        {
            sp.GetRequiredService<FolderWatcherService>().Start();
            Assert.True(Directory.Exists(folder));
            // Writes the file and waits up to 20 seconds for the import result carrying that file
            // name.
            async Task<ImportResult> Drop(string name, string text)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, name), text);
                return await results[name].Task.WaitAsync(TimeSpan.FromSeconds(20));
            }

            // The quoted "Rent, March" must stay a single field. Its empty merchant is stored as
            // null.
            const string rows = "Date,Description,Amount,Merchant\n" +
                                "2025-03-01,Coffee,-4.50,Bean\n" +
                                "2025-03-02,\"Rent, March\",-1000,\n";
            // The file name only has to contain the account's name, in any case: "my checking
            // 1.csv" goes to Checking.
            var first = await Drop("my checking 1.csv", rows);
            Assert.True(first.Success);
            Assert.Equal(2, first.Imported);

            // Rows already present are skipped; the new one is added.
            var second = await Drop("checking 2.csv", rows + "2025-03-03,Refund,20,Shop\n");
            Assert.True(second.Success);
            Assert.Equal(1, second.Imported);

            using (var scope = sp.CreateScope())
            {
                var cdb = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var txs = await cdb.Transactions.ToListAsync();
                Assert.Equal(3, txs.Count);
                Assert.All(txs, t => Assert.True(t.NeedsReview && t.AccountId == account.Id));
                Assert.Contains(txs, t => t.Description == "Rent, March" && t.Amount == -1000m && t.MerchantName == null);
                // 100 - 4.50 - 1000 + 20 = -884.50. The two skipped duplicates don't move the
                // balance again.
                Assert.Equal(100m - 4.5m - 1000m + 20m, (await cdb.Accounts.SingleAsync()).Balance);
            }

            // No account is named in "savings", so the import asks the user to choose an account.
            var unmatched = await Drop("savings.csv", rows);
            Assert.False(unmatched.Success);
            Assert.True(unmatched.NeedsAccountSelection);

            // The account matches, but the header has no Date column. The result is a plain
            // failure whose message names the missing column.
            var bad = await Drop("checking bad.csv", "Day,Text,Sum\n1,2,3\n");
            Assert.False(bad.Success);
            Assert.False(bad.NeedsAccountSelection);
            Assert.Contains("Date", bad.Message);

            // A dropped row that a rule puts past its envelope alerts after the import notice.
            await Drop("checking 3.csv", $"Date,Description,Amount\n{now:yyyy-MM-dd},PHARMA drops,-12.00\n");
            await alerted.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(["checking 3.csv", "Health is over budget: $12 of $10"], shown.TakeLast(2));
        }
        finally
        {
            FolderWatcherService.ImportCompleted -= onImport;
            SpendingAlertService.AlertFired -= onAlert;
            FolderWatcherService.OverrideWatchFolder = null;
        }
    }

    [Fact]
    public async Task An_envelope_over_budget_alerts_once_a_month()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        var now = DateTime.Now;
        var month = new DateTime(now.Year, now.Month, 1);
        var account = new Account { Name = "Checking" };
        var budget = new Budget { Year = now.Year, Month = now.Month, OwnerType = OwnerType.Personal };
        db.AddRange(account, budget);
        await db.SaveChangesAsync();
        // Plain ids are used here. Groceries ends at 500 + 30 = 530 of 1000, so it never alerts.
        db.BudgetEnvelopes.AddRange(
            new BudgetEnvelope { BudgetId = budget.Id, CategoryId = 4, AllocatedAmount = 250 },   // Dining
            new BudgetEnvelope { BudgetId = budget.Id, CategoryId = 3, AllocatedAmount = 1000 }); // Groceries
        Transaction Tx(DateTime d, decimal amount, int? cat) =>
            new() { AccountId = account.Id, TransactionDate = d, Amount = amount, CategoryId = cat, Description = "x" };
        // The split has no category of its own. Its -120 counts toward Dining and its -30 toward
        // Groceries.
        var split = Tx(month, -150, null);
        split.Splits = [new TransactionSplit { CategoryId = 4, Amount = -120 }, new TransactionSplit { CategoryId = 3, Amount = -30 }];
        db.Transactions.AddRange(
            Tx(month, -230, 4), split, Tx(month, 30, 4),  // Dining: 230 + 120 - 30 refund = 320
            Tx(month.AddDays(-1), -900, 4),                // last month: not counted
            Tx(month, -500, 3));
        await db.SaveChangesAsync();

        var alerts = new List<string>();
        Action<SpendingAlert> onAlert = a => alerts.Add(a.Message);
        SpendingAlertService.AlertFired += onAlert;
        try
        {
            var service = sp.GetRequiredService<SpendingAlertService>();
            // The first check alerts for Dining only. The second check fires nothing, because that
            // envelope has already alerted this month.
            await service.CheckAsync();
            Assert.Equal(["Dining is over budget: $320 of $250"], alerts);
            await service.CheckAsync();
            Assert.Single(alerts);
        }
        finally { SpendingAlertService.AlertFired -= onAlert; }
    }
    [AvaloniaFact]
    public async Task Rows_a_rule_categorises_alert_at_once_after_a_sync_and_a_manual_import()
    {
        var now = DateTime.Now;
        // The feed holds one account with no type or institution and a row dated today that the
        // STARBUCKS rule sends to Dining.
        using var bank = new Bank { Json = $$"""
            {"accounts":[{"id":"acc-9","name":"Card","balance":0,
             "transactions":[{"id":"s1","date":"{{now:yyyy-MM-dd}}","amount":-150,"description":"STARBUCKS 42"}]}]}
            """ };
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        var wallet = new Account { Name = "Wallet" };
        var budget = new Budget { Year = now.Year, Month = now.Month, OwnerType = OwnerType.Personal };
        db.AddRange(wallet, budget, new BankConnection { Name = "Good", AccessUrl = bank.Url + "good" },
            new TransactionRule { MatchText = "STARBUCKS", CategoryId = 4 }, new TransactionRule { MatchText = "GROCER", CategoryId = 3 });
        await db.SaveChangesAsync();
        // Envelope ids of their own: each envelope alerts once a month in the whole process.
        db.BudgetEnvelopes.AddRange(
            new BudgetEnvelope { Id = 901, BudgetId = budget.Id, CategoryId = 4, AllocatedAmount = 200 },  // Dining
            new BudgetEnvelope { Id = 902, BudgetId = budget.Id, CategoryId = 3, AllocatedAmount = 50 });  // Groceries
        // Dining already has 95 this month. The synced 150 brings it to 245 of 200.
        db.Transactions.Add(new Transaction { AccountId = wallet.Id, TransactionDate = now, Amount = -95, CategoryId = 4, Description = "x" });
        await db.SaveChangesAsync();

        var alerts = new List<string>();
        Action<SpendingAlert> onAlert = a => alerts.Add(a.Message);
        SpendingAlertService.AlertFired += onAlert;
        try
        {
            // Running the sync command through the main window is enough: the alert has fired by
            // the time the command completes.
            await sp.GetRequiredService<MainWindowViewModel>().SyncBanksCommand.ExecuteAsync(null);
            Assert.Equal(["Dining is over budget: $245 of $200"], alerts);

            var page = sp.GetRequiredService<BankConnectionsViewModel>();
            await page.LoadAsync();
            var file = Path.Combine(TestSupport.Root, Guid.NewGuid().ToString("N") + ".csv");
            await File.WriteAllTextAsync(file, $"Date,Description,Amount\n{now:yyyy-MM-dd},CITY GROCER,-60\n");
            // The picker is replaced with one that ignores the patterns and returns the test file.
            // CITY GROCER then puts 60 into Groceries against 50.
            page.PickFileAsync = _ => Task.FromResult<string?>(file);
            page.ImportAccount = page.Accounts.Single(a => a.Name == "Wallet");
            await page.ImportCsvCommand.ExecuteAsync(null);
            Assert.Equal("Groceries is over budget: $60 of $50", alerts.Last());
        }
        finally { SpendingAlertService.AlertFired -= onAlert; }
    }

    [AvaloniaFact]
    public async Task Bank_page_adds_connections_and_imports_a_chosen_csv()
    {
        var sp = TestSupport.NewServices();
        var db = sp.GetRequiredService<AppDbContext>();
        db.Accounts.Add(new Account { Name = "Wallet" });
        await db.SaveChangesAsync();
        var vm = sp.GetRequiredService<BankConnectionsViewModel>();
        // Setting DataContext runs the view's handler, which installs the picker and starts a load
        // that isn't awaited. The loop polls for up to about 2 seconds until accounts appear.
        var view = Assert.IsType<BankSyncView>(new ViewLocator().Build(vm));
        view.DataContext = vm;
        for (var i = 0; i < 200 && vm.Accounts.Count == 0; i++) await Task.Delay(10);
        Assert.NotNull(vm.PickFileAsync);

        // A name without an access URL is refused with a message, and nothing is saved.
        vm.NewName = "Acme";
        await vm.AddConnectionCommand.ExecuteAsync(null);
        Assert.Contains("access URL", vm.ConnectionMessage);
        vm.NewAccessUrl = "http://127.0.0.1:5199/bank";
        await vm.AddConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Acme", Assert.Single(vm.Connections).Name);
        Assert.Equal(1, await db.BankConnections.CountAsync());

        var file = Path.Combine(TestSupport.Root, Guid.NewGuid().ToString("N") + ".csv");
        // The columns come in a different order, so they must be found by their header names. The
        // account's unset balance ends at -9.
        await File.WriteAllTextAsync(file, "Description,Amount,Date\nLunch,-9,2025-03-01\n");
        vm.PickFileAsync = _ => Task.FromResult<string?>(file);
        vm.ImportAccount = vm.Accounts.Single();
        await vm.ImportCsvCommand.ExecuteAsync(null);
        Assert.StartsWith("Imported 1 ", vm.ImportMessage);
        Assert.Equal(-9m, (await sp.GetRequiredService<AppDbContext>().Accounts.SingleAsync()).Balance);
    }
}
