namespace Prilenia.Services;

public record ImportResult(bool Success, int Imported, string FileName, bool NeedsAccountSelection, string Message);

public class FolderWatcherService(IServiceProvider services)
{
    public static string? OverrideWatchFolder { get; set; }
    public static event Action<ImportResult>? ImportCompleted;

    public void Start() { } // SKELETON
}
