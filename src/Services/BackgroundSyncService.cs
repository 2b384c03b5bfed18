using Prilenia.Data;

namespace Prilenia.Services;

public class BackgroundSyncService(AppDbContext db, HttpClient http)
{
    public static event Action<string>? SyncStatusChanged;

    public Task RunSyncAsync() { SyncStatusChanged?.Invoke("Syncing..."); return Task.CompletedTask; } // SKELETON
}
