using Prilenia.UI.Services;

namespace Prilenia.Services;

public static class DatabaseBackupService
{
    /// <summary>Called at start (onExit false) and on exit (onExit true).</summary>
    public static void Run(UserSettings settings, bool onExit) { } // SKELETON
}
