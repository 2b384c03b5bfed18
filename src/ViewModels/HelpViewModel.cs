/*
 * The help overlay's two commands call back into the host, which sets both callbacks; an unset
 * callback makes its command do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prilenia.UI.ViewModels;

public partial class HelpViewModel : ObservableObject
{
    public Action? CloseRequested { get; set; }
    public Action? FullGuideRequested { get; set; }

    [RelayCommand] private void Close() => CloseRequested?.Invoke();
    [RelayCommand] private void OpenFullGuide() => FullGuideRequested?.Invoke();
}
