using System.Globalization;
using Microsoft.Data.Sqlite;
using Prilenia.UI.Services;

namespace Prilenia.Services;

/// <summary>
/// Copies the local SQLite file into Backups in the settings folder as name-yyyyMMdd-HHmmss-fff.db,
/// per the auto-backup settings, keeping the newest AutoBackupKeepCount.
/// </summary>
public static class DatabaseBackupService
{
    private const string StampFormat = "yyyyMMdd-HHmmss-fff";

    /// <summary>Backups in the settings folder.</summary>
    public static string Folder => Path.Combine(UserSettingsService.SettingsDir, "Backups");

    /// <summary>Called at start (onExit false) and on exit (onExit true).</summary>
    public static void Run(UserSettings settings, bool onExit)
    {
        if (!settings.AutoBackupEnabled || (onExit && !settings.AutoBackupOnExit)) return;
        var file = UserSettingsService.GetDatabaseFile(settings);
        if (!File.Exists(file)) return;

        var folder = Folder;
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(file);
        var ext = Path.GetExtension(file);

        // At start a backup is due once the newest is IntervalDays old; on exit it always is.
        var newest = Existing(folder, name, ext).Select(b => b.Stamp).DefaultIfEmpty().Max();
        if (!onExit && newest != default && DateTime.Now - newest < TimeSpan.FromDays(settings.AutoBackupIntervalDays))
            return;

        var target = Path.Combine(folder, $"{name}-{DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture)}{ext}");
        try
        {
            // SQLite's online backup: a consistent copy even while the program holds the file open.
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = file, Mode = SqliteOpenMode.ReadOnly }.ToString());
            using var copy = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = target, Pooling = false }.ToString());
            source.Open();
            source.BackupDatabase(copy);
        }
        catch (Exception ex) when (DatabaseHealthService.IsCorruptionException(ex))
        {
            // A damaged file is not kept, nor does it push good backups out.
            File.Delete(target);
            return;
        }

        foreach (var old in Existing(folder, name, ext).OrderByDescending(b => b.Stamp).Skip(settings.AutoBackupKeepCount))
            File.Delete(old.Path);
    }

    /// <summary>The backups of one database file, with the time in their names.</summary>
    private static IEnumerable<(string Path, DateTime Stamp)> Existing(string folder, string name, string ext)
    {
        foreach (var path in Directory.GetFiles(folder, $"{name}-*{ext}"))
        {
            var stamp = Path.GetFileNameWithoutExtension(path)[(name.Length + 1)..];
            if (DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                yield return (path, at);
        }
    }
}
