/*
 * Plain display rows and cards for the dashboard, holding preformatted strings and colors for its
 * account, transaction, category and insight lists. The two color properties are computed from a
 * boolean flag rather than stored.
 */
namespace Prilenia.UI.ViewModels;

public class AccountSummaryItem
{
    public string Name          { get; set; } = "";
    public string Institution   { get; set; } = "";
    public decimal Balance      { get; set; }
    public string BalanceDisplay{ get; set; } = "";
    public bool IsDebt          { get; set; }
    /// <summary>
    /// IsDebt is set on its own and is not derived from Balance's sign, so the color follows
    /// whatever the filler sets.
    /// </summary>
    public string BalanceColor  => IsDebt ? "#C0392B" : "#1A7A3C";
    public string TypeLabel     { get; set; } = "";
    public string OwnerLabel    { get; set; } = "";
}

public class RecentTransactionItem
{
    public string Description   { get; set; } = "";
    public string AccountName   { get; set; } = "";
    public string CategoryName  { get; set; } = "";
    public string CategoryColor { get; set; } = "#9E9E9E";
    public string AmountDisplay { get; set; } = "";
    public bool IsDebit         { get; set; }
    /// <summary>
    /// The recent-transactions loader sets IsDebit from Amount &lt; 0, so negative amounts show in
    /// red.
    /// </summary>
    public string AmountColor   => IsDebit ? "#C0392B" : "#1A7A3C";
    public string DateDisplay   { get; set; } = "";
}

public class CategorySpendItem
{
    public string Name          { get; set; } = "";
    public string Color         { get; set; } = "#9E9E9E";
    public decimal Amount       { get; set; }
    public string AmountDisplay { get; set; } = "";
    public int BarWidth         { get; set; }
    public double Percentage    { get; set; }
}

/// <summary>
/// Being a positional record, an InsightCard is immutable once built and compares by value.
/// </summary>
public record InsightCard(string Icon, string Heading, string Body, string TintColor);
