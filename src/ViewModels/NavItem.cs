/*
 * One navigation entry: a fixed label, icon and route, plus an observable IsActive flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilenia.UI.ViewModels;

public partial class NavItem(string label, string icon, string route) : ObservableObject
{
    public string Label { get; } = label;
    public string Icon { get; } = icon;
    public string Route { get; } = route;

    [ObservableProperty] private bool _isActive;
}
