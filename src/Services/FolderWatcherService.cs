using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.UI.Services;

namespace Prilenia.Services;

public record ImportResult(bool Success, int Imported, string FileName, bool NeedsAccountSelection, string Message);

/// <summary>
/// Imports each CSV file dropped into the watched folder into the account its file name names.
/// ImportCompleted is raised on a background thread.
/// </summary>
public class FolderWatcherService(IServiceProvider services)
{
    public static string? OverrideWatchFolder { get; set; }
    public static event Action<ImportResult>? ImportCompleted;

    /// <summary>The default folder: Import in the settings folder.</summary>
    public static string DefaultFolder =>
        Path.Combine(UserSettingsService.SettingsDir, "Import");

    private FileSystemWatcher? _watcher;

    public void Start()
    {
        // App starts the watcher before the main window reads the WatchFolder setting into
        // OverrideWatchFolder, so the setting is read here too.
        var setting = UserSettingsService.Load().WatchFolder;
        var folder = OverrideWatchFolder ?? (setting.Length > 0 ? setting : DefaultFolder);
        Directory.CreateDirectory(folder);
        _watcher?.Dispose();
        _watcher = new FileSystemWatcher(folder, "*.csv");
        _watcher.Created += (_, e) => _ = ImportFileAsync(e.FullPath);
        _watcher.Renamed += (_, e) => _ = ImportFileAsync(e.FullPath);
        _watcher.EnableRaisingEvents = true;
    }

    private async Task ImportFileAsync(string path)
    {
        var fileName = Path.GetFileName(path);
        ImportResult result;
        using var scope = services.CreateScope();
        try
        {
            await WaitUntilWrittenAsync(path);
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var settings = scope.ServiceProvider.GetRequiredService<UserSettings>();
            var accounts = await db.Accounts.Where(a => a.IsActive).ToListAsync();
            var name = Path.GetFileNameWithoutExtension(path);
            // The longest matching name wins, so "business checking.csv" isn't taken by "Checking".
            var account = accounts.OrderByDescending(a => a.Name.Length)
                              .FirstOrDefault(a => name.Contains(a.Name, StringComparison.OrdinalIgnoreCase))
                          ?? accounts.FirstOrDefault(a => a.Name.Equals(settings.DefaultAccount, StringComparison.OrdinalIgnoreCase));
            if (account is null)
                result = new ImportResult(false, 0, fileName, true, "No account matches the file name.");
            else
            {
                var count = await CsvImporter.ImportAsync(db, path, account, settings.AutoCategorizeOnImport);
                result = new ImportResult(true, count, fileName, false, $"Imported {count} transactions into {account.Name}.");
            }
        }
        catch (Exception ex) { result = new ImportResult(false, 0, fileName, false, ex.Message); }
        ImportCompleted?.Invoke(result);
        // The budgets are checked after the notice, so that an over-budget alert is the toast left on screen.
        if (result.Success) await scope.ServiceProvider.GetRequiredService<SpendingAlertService>().CheckAsync();
    }

    /// <summary>The file may still be being written: waits until it opens alone and its size holds.</summary>
    private static async Task WaitUntilWrittenAsync(string path)
    {
        long size = -1;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(250);
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                if (stream.Length == size) return;
                size = stream.Length;
            }
            catch (IOException) { }
        }
    }
}
