/*
 * Tests the transactions screen against a new database per test, built by TestSupport.NewServices,
 * so each test seeds its own rows and then checks the view model, the dialog model and the stored
 * rows. Seed writes through its own short-lived context, so view models created afterwards load
 * committed data. OpenDialog runs the add command, captures the dialog model it presents and
 * selects the "Checking" account, which saving requires. Test parallelization is disabled, and the
 * scope test restores the "all" scope in a finally block so a failed assertion there does not
 * leave it changed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;

namespace Prilenia.Tests;

public class TransactionsTests
{
    /// <summary>
    /// Each call opens a new context from the factory and the caller disposes it, so reads made
    /// after a save come from the database, not from entities an earlier context still tracks.
    /// </summary>
    private static AppDbContext Db(IServiceProvider s) =>
        s.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>B (personal, review, Groceries) is newest, then C (business, review, uncategorized), then A (personal, uncategorized).</summary>
    private static void Seed(IServiceProvider s)
    {
        using var db = Db(s);
        var personal = new Account { Name = "Checking", OwnerType = OwnerType.Personal };
        var business = new Account { Name = "Biz", OwnerType = OwnerType.Business };
        // The two accounts are reachable only through the transactions, so AddRange inserts them
        // together with the three rows.
        db.Transactions.AddRange(
            new Transaction { Account = personal, Description = "A", Amount = -1, TransactionDate = new DateTime(2024, 1, 1) },
            new Transaction { Account = personal, Description = "B", Amount = -2, TransactionDate = new DateTime(2024, 1, 3), CategoryId = 3, NeedsReview = true },
            new Transaction { Account = business, Description = "C", Amount = -3, TransactionDate = new DateTime(2024, 1, 2), NeedsReview = true });
        db.SaveChanges();
    }

    /// <summary>
    /// Reduces the list to descriptions so both order and membership are checked with one array
    /// comparison.
    /// </summary>
    private static string[] Shown(TransactionsViewModel vm) => vm.Transactions.Select(r => r.Description).ToArray();

    private static async Task<(TransactionsViewModel, TransactionDialogViewModel)> OpenDialog(IServiceProvider s, Action? hide = null)
    {
        var vm = s.GetRequiredService<TransactionsViewModel>();
        object? shown = null;
        // The command passes its dialog to ShowOverlay; capturing it here replaces displaying it,
        // and IsType below fails if anything other than a dialog model was shown.
        vm.ShowOverlay = c => shown = c;
        vm.HideOverlay = hide;
        await vm.AddTransactionCommand.ExecuteAsync(null);
        var dialog = Assert.IsType<TransactionDialogViewModel>(shown);
        // Single throws unless exactly one account is named "Checking", tying the dialog's account
        // list to the seeded data.
        dialog.SelectedAccount = dialog.Accounts.Single(a => a.Name == "Checking");
        return (vm, dialog);
    }

    [Fact]
    public async Task Dialog_saves_the_transaction_with_its_splits_and_reloads_the_list()
    {
        var services = TestSupport.NewServices();
        Seed(services);
        var hidden = false;
        var (vm, dialog) = await OpenDialog(services, () => hidden = true);
        dialog.Description = "Costco";
        dialog.Merchant = "Costco Wholesale";
        dialog.Amount = -100;
        dialog.AddSplitCommand.Execute(null);
        dialog.AddSplitCommand.Execute(null);
        dialog.Splits[0].SelectedCategoryIndex = dialog.Categories.IndexOf(dialog.Categories.Single(c => c.Name == "Groceries"));
        dialog.Splits[0].Amount = -60;
        dialog.Splits[0].Notes = "food";
        // Remaining is the amount less the split total: -100 - (-60) = -40, and after the second
        // split -100 - (-100) = 0.
        Assert.Equal(-40, dialog.Remaining);
        dialog.Splits[1].SelectedCategoryIndex = dialog.Categories.IndexOf(dialog.Categories.Single(c => c.Name == "Shopping"));
        dialog.Splits[1].Amount = -40;
        Assert.Equal(0, dialog.Remaining);

        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.True(hidden);
        Assert.Equal("", dialog.ErrorMessage);
        // The list shows the merchant rather than the description, and "Split" as the category of
        // a row with several splits.
        Assert.Equal("Costco Wholesale", vm.Transactions[0].Description);
        Assert.Equal("Split", vm.Transactions[0].CategoryName);
        using var db = Db(services);
        var t = db.Transactions.Include(x => x.Splits).ThenInclude(x => x.Category).Single(x => x.Description == "Costco");
        Assert.Equal(-100, t.Amount);
        Assert.False(t.NeedsReview);
        Assert.True(DateTime.Now - t.CreatedAt < TimeSpan.FromMinutes(1));
        // The second split's notes were never set but come back as "", not null.
        Assert.Equal(new (string, decimal, string?)[] { ("Groceries", -60m, "food"), ("Shopping", -40m, "") },
            t.Splits.OrderBy(x => x.Amount).Select(x => (x.Category!.Name, x.Amount, x.Notes)));
    }

    [Fact]
    public async Task Dialog_refuses_a_missing_description_a_zero_amount_and_splits_that_do_not_add_up()
    {
        var services = TestSupport.NewServices();
        Seed(services);
        var hidden = false;
        var (_, dialog) = await OpenDialog(services, () => hidden = true);

        // Each save fixes the previous failure and breaks one new rule, so each message proves
        // that rule: no description, then a zero amount, then splits totalling -20 against -50,
        // then no account once the splits match.
        dialog.Amount = -50;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Contains("description", dialog.ErrorMessage);

        dialog.Description = "Dinner";
        dialog.Amount = 0;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Contains("amount", dialog.ErrorMessage);

        dialog.Amount = -50;
        dialog.AddSplitCommand.Execute(null);
        dialog.Splits[0].Amount = -20;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Contains("splits", dialog.ErrorMessage);

        dialog.SelectedAccount = null;
        dialog.Splits[0].Amount = -50;
        await dialog.SaveCommand.ExecuteAsync(null);
        Assert.Contains("account", dialog.ErrorMessage);

        // None of the four refused saves closed the dialog or added a row beyond the three seeded.
        Assert.False(hidden);
        using var db = Db(services);
        Assert.Equal(3, db.Transactions.Count());
    }

    [AvaloniaFact]
    public void Filters_and_scope_choose_the_rows_newest_first()
    {
        var services = TestSupport.NewServices();
        Seed(services);
        var main = services.GetRequiredService<MainWindowViewModel>();
        var vm = services.GetRequiredService<TransactionsViewModel>();
        Assert.Equal(new[] { "B", "C", "A" }, Shown(vm));

        vm.ShowOnlyNeedsReview = true;
        Assert.Equal(new[] { "B", "C" }, Shown(vm));
        vm.ShowOnlyNeedsReview = false;
        vm.ShowOnlyUncategorized = true;
        Assert.Equal(new[] { "C", "A" }, Shown(vm));

        try
        {
            main.SetScopeCommand.Execute("personal");
            // The view model is resolved again after the scope change, and only the personal rows
            // B and A remain, still newest first.
            Assert.Equal(new[] { "B", "A" }, Shown(services.GetRequiredService<TransactionsViewModel>()));
        }
        finally { main.SetScopeCommand.Execute("all"); }
    }

    [Fact]
    public async Task Approve_clears_review_on_the_newest_review_row_only()
    {
        var services = TestSupport.NewServices();
        Seed(services);
        var vm = services.GetRequiredService<TransactionsViewModel>();

        // Only B, the newest row needing review, is approved; C keeps its flag in the database,
        // and the loaded row for B is updated in place.
        await vm.ApproveTopReviewCommand.ExecuteAsync(null);

        using var db = Db(services);
        Assert.Equal(new[] { "C" }, db.Transactions.Where(t => t.NeedsReview).Select(t => t.Description));
        Assert.False(vm.Transactions.Single(r => r.Description == "B").NeedsReview);
    }

    [AvaloniaFact]
    public async Task Category_box_jumps_to_the_next_category_starting_with_the_typed_letter()
    {
        var services = TestSupport.NewServices();
        // Built directly with a no-op hide and a completed reload, and loaded before binding so
        // the category box has items when keys arrive.
        var dialog = new TransactionDialogViewModel(
            services.GetRequiredService<IDbContextFactory<AppDbContext>>(), () => { }, () => Task.CompletedTask);
        await dialog.LoadAsync();
        var view = new TransactionDialog { DataContext = dialog };
        var window = new Window { Content = view };
        window.Show();
        var box = view.FindControl<ComboBox>("CategoryBox")!;

        // Raising KeyDown on the box itself bypasses focus; three presses of H go Health, Housing,
        // then wrap back to Health.
        void Press(Key key) => box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
        Press(Key.H);
        Assert.Equal("Health", dialog.SelectedCategory?.Name);
        Press(Key.H);
        Assert.Equal("Housing", dialog.SelectedCategory?.Name);
        Press(Key.H);
        Assert.Equal("Health", dialog.SelectedCategory?.Name);
        window.Close();
    }
}
