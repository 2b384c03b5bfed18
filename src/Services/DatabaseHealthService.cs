using Microsoft.Data.Sqlite;

namespace Prilenia.Services;

/// <summary>Tracks whether the database file has been found damaged, for the main window's banner.</summary>
public static class DatabaseHealthService
{
    public static bool IsCorrupted { get; private set; }
    public static string RecoveryMessage { get; private set; } = string.Empty;
    public static event Action? StateChanged;

    // SQLITE_CORRUPT (11) and SQLITE_NOTADB (26)
    public static bool IsCorruptionException(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SqliteException { SqliteErrorCode: 11 or 26 }) return true;
        return false;
    }

    public static void MarkCorrupted(string message)
    {
        IsCorrupted = true;
        RecoveryMessage = message;
        StateChanged?.Invoke();
    }
}
