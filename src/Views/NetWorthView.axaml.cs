/*
 * Loads a newly assigned net-worth view model, then refreshes net worth through the window's main
 * view model, or raises a static notification instead.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Prilenia.UI;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class NetWorthView : UserControl
{
    public NetWorthView()
    {
        InitializeComponent();
    }

    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is NetWorthViewModel netWorthVm)
        {
            await netWorthVm.LoadAsync();
            // The static notification covers a view not yet attached to a window, or a window
            // whose data context is not the main view model.
            if (VisualRoot is Avalonia.Controls.Window window &&
                window.DataContext is MainWindowViewModel main)
                await main.RefreshNetWorthAsync();
            else
                NetWorthViewModel.NotifyAssetsChanged();
        }
    }
}
