using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilenia.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    public static event Action? AppModeChanged;

    [ObservableProperty] private string _activeSection = "General"; // SKELETON
}
