/*
 * Builds the net worth page from active accounts in the current scope and, in the All scope only,
 * active assets. Non-negative balances and all asset values add to assets, and negative balances
 * add to debt. The totals are formatted as whole dollars. A failed load leaves the previous
 * figures in place. Others raise the static AssetsChanged signal through NotifyAssetsChanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Prilenia.Data;
using Prilenia.Data.Enums;
using Prilenia.Data.Models;

namespace Prilenia.UI.ViewModels;

public record NetWorthAssetItem(string Name, string TypeLabel, string ValueDisplay);

public partial class NetWorthViewModel(AppDbContext db) : ObservableObject
{
    public static event Action? AssetsChanged;
    public static void NotifyAssetsChanged() => AssetsChanged?.Invoke();

    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }

    public ObservableCollection<AccountSummaryItem> Accounts { get; } = new();
    public ObservableCollection<NetWorthAssetItem> Assets { get; } = new();

    [ObservableProperty] private string _totalAssets   = "$0";
    [ObservableProperty] private string _totalDebt     = "$0";
    [ObservableProperty] private string _netWorth      = "$0";
    [ObservableProperty] private string _netWorthColor = "#1A7A3C";
    [ObservableProperty] private string _loadError     = "";

    public async Task LoadAsync()
    {
        var scope = MainWindowViewModel.CurrentScopeFilter;
        List<Account> accounts;
        List<Asset> assets;
        LoadError = "";
        try
        {
            accounts = await db.Accounts.Where(a => a.IsActive)
                .Where(a => scope == null || a.OwnerType == scope)
                .OrderBy(a => a.AccountType).ThenBy(a => a.Name).ToListAsync();
            // Assets carry no owner type, so they count only in the All scope, as in the top bar.
            assets = scope == null
                ? await db.Assets.Where(a => a.IsActive).OrderBy(a => a.Name).ToListAsync()
                : new List<Asset>();
        }
        catch (Exception ex)
        {
            LoadError = DashboardViewModel.LoadErrorText(ex, "net worth");
            return;
        }

        decimal assetTotal = 0, debt = 0;
        Accounts.Clear();
        foreach (var a in accounts)
        {
            Accounts.Add(DashboardViewModel.SummaryItem(a));
            // Example: balances 500 and -200 give assetTotal 500 and debt 200, for a net of 300.
            if (a.Balance >= 0) assetTotal += a.Balance; else debt -= a.Balance;
        }

        Assets.Clear();
        foreach (var a in assets)
        {
            var value = a.Value;
            Assets.Add(new NetWorthAssetItem(a.Name, a.AssetType == AssetType.Cryptocurrency ? "Crypto" : "Other",
                $"{(value < 0 ? "-" : "")}${Math.Abs(value):N2}"));
            // Asset values add with their sign, so a negative asset lowers the asset total instead
            // of counting as debt.
            assetTotal += value;
        }

        TotalAssets = $"${assetTotal:N0}";
        TotalDebt = $"${debt:N0}";
        var net = assetTotal - debt;
        // The sign is written before the dollar sign, so a net of -1200 shows as -$1,200 and turns
        // the colour red.
        NetWorth = $"{(net < 0 ? "-" : "")}${Math.Abs(net):N0}";
        NetWorthColor = net < 0 ? "#C0392B" : "#1A7A3C";
    }
}
