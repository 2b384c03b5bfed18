/*
 * Hosts the bank page. When a BankConnectionsViewModel becomes its data context, the view gives it
 * a CSV file picker and starts its load.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class BankSyncView : UserControl
{
    public BankSyncView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The load is awaited inside an async void override because an event override can't return a
    /// task.
    /// </summary>
    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not BankConnectionsViewModel vm) return;
        // The main window's picker returns null: the file is picked here.
        vm.PickFileAsync = PickFileAsync;
        await vm.LoadAsync();
    }

    private async Task<string?> PickFileAsync(string[] patterns)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import a CSV file",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("CSV files") { Patterns = patterns }],
        });
        // Returns null when nothing is picked or when the chosen file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
