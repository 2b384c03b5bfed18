using CommunityToolkit.Mvvm.Input;

namespace Prilenia.UI.ViewModels;

// A clickable dashboard row that navigates to whichever screen the thing that
// needs action lives on.
public class AttentionItem
{
    public string Icon { get; }
    public string Text { get; }
    public string Detail { get; }
    public IRelayCommand OpenCommand { get; }

    public AttentionItem(string icon, string text, string detail, string route)
    {
        Icon = icon;
        Text = text;
        Detail = detail;
        // The route is captured per item, so each row navigates to its own target when clicked.
        OpenCommand = new RelayCommand(() => MainWindowViewModel.RequestNavigation(route));
    }
}
