/*
 * Entity Framework Core context over the ten entity sets, run on SQLite or PostgreSQL as the
 * container configures it; its model seeds ten default categories.
 */
using Microsoft.EntityFrameworkCore;
using Prilenia.Data.Models;

namespace Prilenia.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// Each property returns the context's set for the type through Set, so there are no set fields
    /// to initialize.
    /// </summary>
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<TransactionSplit> TransactionSplits => Set<TransactionSplit>();
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetEnvelope> BudgetEnvelopes => Set<BudgetEnvelope>();
    public DbSet<Goal> Goals => Set<Goal>();
    public DbSet<TransactionRule> TransactionRules => Set<TransactionRule>();
    public DbSet<BankConnection> BankConnections => Set<BankConnection>();

    /// <summary>
    /// The seed rows carry fixed Ids 1 to 10: Income (Id 1) is the income category, and Cashflow
    /// and SpendingOnly leave out Transfer (Id 2). EnsureCreated writes only a new database, so
    /// editing this list changes no existing one.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // ── Default categories for a new database (EnsureCreated writes them) ──
        b.Entity<Category>().HasData(
            new Category { Id = 1, Name = "Income",        Color = "#1A7A3C", IsIncome = true },
            new Category { Id = 2, Name = "Transfer",      Color = "#A0AEBF", IsTransfer = true },
            new Category { Id = 3, Name = "Groceries",     Color = "#22C55E" },
            new Category { Id = 4, Name = "Dining",        Color = "#F97316" },
            new Category { Id = 5, Name = "Housing",       Color = "#1E6EC8" },
            new Category { Id = 6, Name = "Utilities",     Color = "#8B5CF6" },
            new Category { Id = 7, Name = "Transport",     Color = "#0EA5E9" },
            new Category { Id = 8, Name = "Shopping",      Color = "#EC4899" },
            new Category { Id = 9, Name = "Entertainment", Color = "#EAB308" },
            new Category { Id = 10, Name = "Health",       Color = "#EF4444" });
    }
}
