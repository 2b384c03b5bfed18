/*
 * Entity classes the context maps: accounts with their transactions and splits, categories,
 * assets, monthly budgets with envelopes, goals, categorization rules and bank connections. Money
 * is decimal, and NotMapped members are worked out in memory and have no column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Prilenia.Data.Enums;

namespace Prilenia.Data.Models;

public class Account
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? InstitutionName { get; set; }
    public AccountType AccountType { get; set; }
    public OwnerType OwnerType { get; set; }
    /// <summary>
    /// Sync overwrites it with the aggregator's figure, while CSV import adds the new rows' amounts
    /// to it. GoalsService counts a negative balance on an active account as debt.
    /// </summary>
    public decimal Balance { get; set; }
    /// <summary>Annual rate as a fraction (0.24 is 24% APR); null when the account has none.</summary>
    public decimal? InterestRate { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The aggregator's account id; sync looks accounts up by it without regard to their
    /// connection.
    /// </summary>
    public string? ExternalId { get; set; }
    public int? BankConnectionId { get; set; }
}

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#9E9E9E";
    public bool IsIncome { get; set; }
    public bool IsTransfer { get; set; }
}

public class Transaction
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public Account Account { get; set; } = null!;
    public DateTime TransactionDate { get; set; }
    /// <summary>Negative is money out.</summary>
    public decimal Amount { get; set; }
    public string Description { get; set; } = "";
    public string? MerchantName { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public bool NeedsReview { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Sync skips a feed transaction whose id the same account already holds. CSV rows carry none
    /// and are matched on date, amount and description instead.
    /// </summary>
    public string? ExternalId { get; set; }
    public List<TransactionSplit> Splits { get; set; } = new();

    [NotMapped]
    public bool HasSplits => Splits.Count > 0;
}

public class TransactionSplit
{
    public int Id { get; set; }
    public int TransactionId { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}

public class Asset
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public AssetType AssetType { get; set; }
    public decimal CurrentValue { get; set; }
    /// <summary>
    /// Quantity held. With LivePrice it gives Value: 0.5 at 40,000 is 20,000. A null in either
    /// falls back to CurrentValue.
    /// </summary>
    public decimal? CryptoQty { get; set; }
    public decimal? LivePrice { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Crypto is quantity × live price when both are known, else its stored value.</summary>
    [NotMapped]
    public decimal Value => AssetType == AssetType.Cryptocurrency && CryptoQty != null && LivePrice != null
        ? CryptoQty.Value * LivePrice.Value
        : CurrentValue;
}

public class Budget
{
    public int Id { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public OwnerType OwnerType { get; set; }
}

public class BudgetEnvelope
{
    public int Id { get; set; }
    public int BudgetId { get; set; }
    public int CategoryId { get; set; }
    public Category? Category { get; set; }
    public decimal AllocatedAmount { get; set; }
}

public class Goal
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Plain text: GoalsService knows Paydown and AprTarget and treats any other value as a balance
    /// goal.
    /// </summary>
    public string GoalType { get; set; } = "";
    public bool IsArchived { get; set; }
    public int? AccountId { get; set; }
    /// <summary>
    /// For AprTarget both values are annual fractions. From 0.20 towards 0.10 at a current 0.15 is
    /// 50% progress.
    /// </summary>
    public decimal StartValue { get; set; }
    public decimal TargetValue { get; set; }
}

public class TransactionRule
{
    public int Id { get; set; }
    public string MatchText { get; set; } = "";
    public int CategoryId { get; set; }
}

public class BankConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The base address; sync trims a trailing slash and appends /accounts.
    /// </summary>
    public string AccessUrl { get; set; } = "";
    public DateTime? LastSyncedAt { get; set; }
}
