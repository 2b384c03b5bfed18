/*
 * Builds the dashboard's top-merchant insight card and its accounts panel, turning database rows
 * into display strings for totals, net worth, debt interest, highest APR and cash on hand. Both
 * methods narrow their queries by owner type when Scope is set. LoadAccountsAsync also refills the
 * Accounts collection with one SummaryItem row per active account.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;

namespace Prilenia.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private async Task AddTopMerchantInsightAsync(DateTime thisStart, DateTime thisEnd)
    {
        var query = _db.Transactions.SpendingOnly();
        if (Scope is { } tmScope)
            query = query.Where(t => t.Account.OwnerType == tmScope);

        // Only the amount and merchant name are fetched, and the grouping below then runs in
        // memory on that list.
        var topMerchants = await query
            .Where(t => !string.IsNullOrEmpty(t.MerchantName)
                     && t.TransactionDate >= thisStart
                     && t.TransactionDate <  thisEnd)
            .Select(t => new { t.Amount, t.MerchantName })
            .ToListAsync();

        if (topMerchants.Count > 0)
        {
            // Each merchant's total is the absolute value of its summed amounts, so -30 and -25
            // give 55. On equal totals, the group met first in the list wins.
            var top = topMerchants
                .GroupBy(t => t.MerchantName!)
                .Select(g => new { Merchant = g.Key, Total = Math.Abs(g.Sum(r => r.Amount)), Count = g.Count() })
                .OrderByDescending(x => x.Total)
                .FirstOrDefault();
            // A card is added only when the largest total reaches 50; otherwise no insight is
            // added.
            if (top != null && top.Total >= 50)
                Insights.Add(new InsightCard("\uE719",
                    "Top merchant",
                    $"{top.Merchant}: ${top.Total:N0} across {top.Count} transaction{(top.Count == 1 ? "" : "s")}",
                    "#1E6EC8"));
        }
    }

    private async Task LoadAccountsAsync()
    {
        // The query captures this local copy rather than the property.
        var scope = Scope;
        var all = await _db.Accounts.Where(a => a.IsActive)
            .Where(a => scope == null || a.OwnerType == scope)
            .OrderBy(a => a.AccountType).ToListAsync();

        // Investment total — crypto shows quantity × price
        decimal investTotal = 0;
        // Investment assets count only when no scope is set. A failed asset query is swallowed at
        // ToListAsync, before any value is added, so investTotal stays 0.
        if (scope == null)
        {
            try
            {
                var assets = await _db.Assets.Where(a => a.IsActive).ToListAsync();
                foreach (var a in assets)
                    investTotal += a.Value;
            }
            catch { }
        }

        decimal accountAssets = 0, debt = 0, debtInterest = 0;
        decimal maxApr = 0; string maxAprName = "";
        Accounts.Clear();
        foreach (var a in all)
        {
            Accounts.Add(SummaryItem(a));

            if (a.Balance >= 0) accountAssets += a.Balance;
            else
            {
                debt += Math.Abs(a.Balance);
                if (a.InterestRate != null && a.Balance < 0)
                {
                    // Monthly interest is the balance times the rate over 12, with the rate stored
                    // as a fraction: -1000 at 0.24 gives 20.
                    debtInterest += Math.Abs(a.Balance) * (a.InterestRate.Value / 12m);
                    // The comparison is strictly greater, so the first account with the highest
                    // rate keeps the name, and a zero rate never sets one.
                    if (a.InterestRate.Value > maxApr) { maxApr = a.InterestRate.Value; maxAprName = a.Name; }
                }
            }
        }

        var totalAssets = accountAssets + investTotal;
        TotalAssets = $"${totalAssets:N0}";
        TotalDebt = $"${debt:N0}";
        var net = totalAssets - debt;
        // The minus sign goes before the dollar sign, so -1234 shows as "-$1,234".
        NetWorth = $"{(net < 0 ? "-" : "")}${Math.Abs(net):N0}";
        NetWorthColor = net < 0 ? "#C0392B" : "#1A7A3C";

        HighestAprName = maxAprName;
        HighestAprValue = maxApr > 0 ? $"{maxApr * 100:N2}% APR" : "";
        EstimatedMonthlyInterest = debtInterest > 0 ? $"~${debtInterest:N0}/mo interest" : "";

        // Cash on hand = spending/checking/cash only (not savings, debt, investments)
        decimal cashOnHand = all
            .Where(a => a.AccountType is AccountType.Checking or AccountType.Cash)
            .Sum(a => a.Balance);
        // Savings stay out of cash on hand and are only mentioned in the subline.
        decimal savingsBalance = all
            .Where(a => a.AccountType == AccountType.Savings)
            .Sum(a => a.Balance);

        // Track raw value for projection
        _cashOnHandRaw = cashOnHand;
        CashOnHand = $"{(cashOnHand < 0 ? "-" : "")}${Math.Abs(cashOnHand):N2}";
        CashSubline = savingsBalance > 0
            ? $"in checking · +${savingsBalance:N0} in savings"
            : "in checking accounts";

        CashAfterBills = "";
    }

    /// <summary>One row of an accounts list, as the dashboard and the Net Worth page show it.</summary>
    internal static AccountSummaryItem SummaryItem(Account a) => new()
    {
        Name = a.Name,
        Institution = a.InstitutionName ?? "",
        Balance = a.Balance,
        BalanceDisplay = $"{(a.Balance < 0 ? "-" : "")}${Math.Abs(a.Balance):N2}",
        IsDebt = a.Balance < 0,
        TypeLabel = FormatType(a.AccountType.ToString()),
        OwnerLabel = a.OwnerType == OwnerType.Business ? "Business" : "Personal",
    };
}
