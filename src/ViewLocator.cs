using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Prilenia.UI;

/// <summary>
/// Shows each view model by its view (FooViewModel → Views.FooView); a page with no view shows an
/// empty area.
/// </summary>
public class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<string, string> ViewNames = new()
    {
        ["BankConnectionsViewModel"]   = "BankSyncView",
        ["TransactionDialogViewModel"] = "TransactionDialog",
    };

    public Control Build(object? data)
    {
        var name = data!.GetType().Name;
        var view = ViewNames.GetValueOrDefault(name, name.Replace("ViewModel", "View"));
        var type = typeof(ViewLocator).Assembly.GetType($"Prilenia.UI.Views.{view}");
        return type is null ? new Panel() : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data?.GetType().Name.EndsWith("ViewModel") == true;
}
