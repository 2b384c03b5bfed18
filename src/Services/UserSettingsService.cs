/*
 * Persists UserSettings as an indented JSON file in a per-user folder, mapping it through a
 * private StoredSettings shape in which the network connection string and both API keys are held
 * as ciphertext via EncryptionService. Load reads the file and decrypts the secrets. It falls back
 * to plaintext properties left by older files and rewrites the file once if any remain, and any
 * failure yields default settings. Save encrypts non-empty secrets, writes a temp file and renames
 * it over settings.json, then narrows permissions on non-Windows systems. GetConnectionString
 * turns the local database setting into a "Data Source=" string with an absolute file path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Prilenia.Data.Enums;
using Prilenia.Services;

namespace Prilenia.UI.Services
{
    public static class UserSettingsService
    {
        /// <summary>
        /// ApplicationData resolves per OS account, so each user gets a separate settings folder.
        /// It is created when missing; otherwise it reads as "" and the start folder would be used.
        /// </summary>
        public static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Prilenia");
        /// <summary>
        /// Save writes to this path plus ".tmp" first, and IsFirstRun tests only whether this file
        /// exists.
        /// </summary>
        public static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        // What actually lands on disk. The secrets are held as ciphertext in the
        // Encrypted fields.
        private class StoredSettings
        {
            public DatabaseMode DatabaseMode { get; set; }
            public string LocalConnection { get; set; } = "Data Source=FinanceApp.db";
            public string NetworkConnectionEncrypted { get; set; } = string.Empty;
            public string NetworkConnectionLegacy { get; set; } = string.Empty;
            public string Theme { get; set; } = "Light";
            public string Currency { get; set; } = "USD";
            public string AIApiKeyEncrypted { get; set; } = string.Empty;
            public string AIApiKeyLegacy { get; set; } = string.Empty;
            public string ClaudeApiKeyEncrypted { get; set; } = string.Empty;
            public string ClaudeApiKeyLegacy { get; set; } = string.Empty;
            public double WindowWidth { get; set; } = 1600;
            public double WindowHeight { get; set; } = 960;
            public bool RememberWindow { get; set; } = true;
            public bool AutoCategorizeOnImport { get; set; } = true;
            public bool ShowImportedBadge { get; set; } = true;
            public string DefaultAccount { get; set; } = string.Empty;
            public string AppMode { get; set; } = "PersonalAndBusiness";
            public string ViewScope { get; set; } = "All";
            public string CollapsedNavGroups { get; set; } = "";
            public string WatchFolder { get; set; } = string.Empty;
            public bool AutoImportEnabled { get; set; } = true;
            public bool AutoBackupEnabled { get; set; } = true;
            public string DismissedUpdateVersion { get; set; } = string.Empty;
            public int AutoBackupIntervalDays { get; set; } = 1;
            public int AutoBackupKeepCount { get; set; } = 14;
            public bool AutoBackupOnExit { get; set; }
            public string ProfileName { get; set; } = string.Empty;
            public string ProfileEmail { get; set; } = string.Empty;
            public DateTime? DateOfBirth { get; set; }
            public int PlannedRetirementAge { get; set; } = 65;
            public string HouseholdType { get; set; } = "Single";
            public decimal MonthlyIncomeBudget { get; set; }
            public decimal EmergencyFundMonths { get; set; } = 6m;
            public bool IsAiEnabled { get; set; } = true;
            public string AiProvider { get; set; } = "claude";
            public bool IsDarkMode { get; set; }
            public string PendingFirstRunAction { get; set; } = string.Empty;
        }

        /// <summary>
        /// Reads in three layers: typed deserialisation into StoredSettings, decryption of the
        /// Encrypted fields, then a raw JsonDocument pass for old plaintext properties that
        /// StoredSettings has no member for. A missing file returns defaults without creating one,
        /// so IsFirstRun stays true until something calls Save.
        /// </summary>
        public static UserSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return new UserSettings();
                var json = File.ReadAllText(SettingsPath);
                // A file containing just the JSON literal null deserialises to null and is treated
                // as all defaults; properties absent from the JSON keep the StoredSettings
                // initialisers.
                var stored = JsonSerializer.Deserialize<StoredSettings>(json) ?? new StoredSettings();

                // Decryption runs first so a current ciphertext always wins; a value that fails to
                // decrypt becomes empty, which lets a plaintext legacy property, if present, take
                // its place.
                var claude = DecryptOrEmpty(stored.ClaudeApiKeyEncrypted);
                var ai     = DecryptOrEmpty(stored.AIApiKeyEncrypted);
                var net    = DecryptOrEmpty(stored.NetworkConnectionEncrypted);

                // Older settings files stored the secrets as plaintext under these three names.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // GetString returns null for a JSON null, mapped to empty here, but throws for a
                // number or other non-string value, which falls through to the outer catch and
                // returns defaults.
                if (string.IsNullOrEmpty(claude) && root.TryGetProperty("ClaudeApiKey", out var claudeLegacy))
                    claude = claudeLegacy.GetString() ?? string.Empty;
                if (string.IsNullOrEmpty(ai) && root.TryGetProperty("AIApiKey", out var aiLegacy))
                    ai = aiLegacy.GetString() ?? string.Empty;
                if (string.IsNullOrEmpty(net) && root.TryGetProperty("NetworkConnection", out var wpfNetLegacy))
                    net = wpfNetLegacy.GetString() ?? string.Empty;

                // Field-by-field copy; a property left out here silently reverts to its
                // UserSettings default on every load.
                var settings = new UserSettings
                {
                    DatabaseMode = stored.DatabaseMode,
                    LocalConnection = stored.LocalConnection,
                    NetworkConnection = net,
                    Theme = stored.Theme,
                    Currency = stored.Currency,
                    AIApiKey = ai,
                    ClaudeApiKey = claude,
                    WindowWidth = stored.WindowWidth,
                    WindowHeight = stored.WindowHeight,
                    RememberWindow = stored.RememberWindow,
                    AutoCategorizeOnImport = stored.AutoCategorizeOnImport,
                    ShowImportedBadge = stored.ShowImportedBadge,
                    DefaultAccount = stored.DefaultAccount,
                    AppMode = stored.AppMode,
                    ViewScope = stored.ViewScope,
                    CollapsedNavGroups = stored.CollapsedNavGroups,
                    WatchFolder = stored.WatchFolder,
                    AutoImportEnabled = stored.AutoImportEnabled,
                    AutoBackupEnabled = stored.AutoBackupEnabled,
                    DismissedUpdateVersion = stored.DismissedUpdateVersion,
                    AutoBackupIntervalDays = stored.AutoBackupIntervalDays,
                    AutoBackupKeepCount = stored.AutoBackupKeepCount,
                    AutoBackupOnExit = stored.AutoBackupOnExit,
                    ProfileName = stored.ProfileName,
                    ProfileEmail = stored.ProfileEmail,
                    DateOfBirth = stored.DateOfBirth,
                    PlannedRetirementAge = stored.PlannedRetirementAge,
                    HouseholdType = stored.HouseholdType,
                    MonthlyIncomeBudget = stored.MonthlyIncomeBudget,
                    EmergencyFundMonths = stored.EmergencyFundMonths,
                    IsAiEnabled = stored.IsAiEnabled,
                    AiProvider = stored.AiProvider,
                    IsDarkMode = stored.IsDarkMode,
                    PendingFirstRunAction = stored.PendingFirstRunAction
                };

                // Migration: a file that still has a legacy (plaintext) field gets
                // rewritten now, so the secret is ciphertext from here on.
                if (root.TryGetProperty("ClaudeApiKey", out _) ||
                    root.TryGetProperty("AIApiKey", out _) ||
                    root.TryGetProperty("NetworkConnection", out _))
                {
                    // Save never writes the old plaintext names because StoredSettings has no such
                    // members, so after one successful rewrite this branch no longer fires. A
                    // failed rewrite is ignored: the loaded settings are still returned and the
                    // migration is tried again on the next load.
                    try { Save(settings); } catch { }
                }
                return settings;
            }
            catch
            {
                // Any read, parse or decode failure returns defaults; the file on disk is left as
                // it is until the next Save replaces it.
                return new UserSettings();
            }
        }

        /// <summary>
        /// Throws on directory, write or rename failures; only the permission step at the end is
        /// guarded. The three secrets are encrypted here and every other value is copied as is.
        /// </summary>
        public static void Save(UserSettings settings)
        {
            Directory.CreateDirectory(SettingsDir);
            var stored = new StoredSettings
            {
                DatabaseMode = settings.DatabaseMode,
                LocalConnection = settings.LocalConnection,
                NetworkConnectionEncrypted = EncryptIfNotEmpty(settings.NetworkConnection),
                Theme = settings.Theme,
                Currency = settings.Currency,
                AIApiKeyEncrypted = EncryptIfNotEmpty(settings.AIApiKey),
                ClaudeApiKeyEncrypted = EncryptIfNotEmpty(settings.ClaudeApiKey),
                WindowWidth = settings.WindowWidth,
                WindowHeight = settings.WindowHeight,
                RememberWindow = settings.RememberWindow,
                AutoCategorizeOnImport = settings.AutoCategorizeOnImport,
                ShowImportedBadge = settings.ShowImportedBadge,
                DefaultAccount = settings.DefaultAccount,
                AppMode = settings.AppMode,
                ViewScope = settings.ViewScope,
                CollapsedNavGroups = settings.CollapsedNavGroups,
                WatchFolder = settings.WatchFolder,
                AutoImportEnabled = settings.AutoImportEnabled,
                AutoBackupEnabled = settings.AutoBackupEnabled,
                DismissedUpdateVersion = settings.DismissedUpdateVersion,
                AutoBackupIntervalDays = settings.AutoBackupIntervalDays,
                AutoBackupKeepCount = settings.AutoBackupKeepCount,
                AutoBackupOnExit = settings.AutoBackupOnExit,
                ProfileName = settings.ProfileName,
                ProfileEmail = settings.ProfileEmail,
                DateOfBirth = settings.DateOfBirth,
                PlannedRetirementAge = settings.PlannedRetirementAge,
                HouseholdType = settings.HouseholdType,
                MonthlyIncomeBudget = settings.MonthlyIncomeBudget,
                EmergencyFundMonths = settings.EmergencyFundMonths,
                IsAiEnabled = settings.IsAiEnabled,
                AiProvider = settings.AiProvider,
                IsDarkMode = settings.IsDarkMode,
                PendingFirstRunAction = settings.PendingFirstRunAction
            };

            // Write-then-rename so a crash or power loss mid-write can never leave a
            // truncated settings.json that Load() treats as a first run. The temp file
            // carries the ciphertext too, so the secret is never plaintext on disk.
            var json = JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true });
            // The temp file sits in the same folder as the target, so the rename stays within one
            // directory, and a leftover .tmp from an interrupted write is simply overwritten next
            // time.
            var tempPath = SettingsPath + ".tmp";
            File.WriteAllText(tempPath, json);
            // overwrite: true lets the rename replace an existing settings.json instead of
            // throwing.
            File.Move(tempPath, SettingsPath, overwrite: true);

            // The file holds ciphertext now, but it is still user data: keep it readable
            // only by its owner. Windows profile folders are already per-user.
            try
            {
                // On non-Windows systems this sets mode 0600, owner read and write only; failures
                // are ignored because the file has already been saved by this point.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    File.SetUnixFileMode(SettingsPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { }
        }

        /// <summary>
        /// True only while settings.json is absent; Load never creates it, so this changes only
        /// after a Save.
        /// </summary>
        public static bool IsFirstRun() => !File.Exists(SettingsPath);

        /// <summary>
        /// Worked example for local mode: "Data Source=FinanceApp.db;Cache=Shared" loses the
        /// prefix, is cut at the first ';' to FinanceApp.db, is rooted in SettingsDir, and comes
        /// back as "Data Source=" plus that absolute path, so any options after the file name are
        /// dropped.
        /// </summary>
        public static string GetConnectionString(UserSettings s)
        {
            // The network string is returned as stored, with no prefix parsing or path handling.
            if (s.DatabaseMode == DatabaseMode.Network)
                return s.NetworkConnection;

            // Normalise the local database to an absolute path; a relative file name
            // is placed in the settings folder.
            var raw = s.LocalConnection ?? string.Empty;
            const string prefix = "Data Source=";
            // The prefix is matched case-insensitively and anything before it is discarded; with
            // no prefix, the whole string is taken as the file name, so "budget.db" also works.
            var idx = raw.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) raw = raw[(idx + prefix.Length)..];
            var file = raw.Split(';')[0].Trim();
            // An empty or whitespace name, e.g. "Data Source=", falls back to Prilenia.db in the
            // settings folder.
            if (string.IsNullOrWhiteSpace(file)) file = "Prilenia.db";
            if (!Path.IsPathRooted(file))
            {
                // Creating the folder here means it exists even if Save has never run.
                Directory.CreateDirectory(SettingsDir);
                file = Path.Combine(SettingsDir, file);
            }
            return $"{prefix}{file}";
        }

        /// <summary>The local database file: the connection string without its "Data Source=".</summary>
        public static string GetDatabaseFile(UserSettings s) => GetConnectionString(s)["Data Source=".Length..];

        /// <summary>
        /// Keeps an unset secret as an empty string on disk, which DecryptOrEmpty maps back to
        /// empty without calling the decryptor.
        /// </summary>
        private static string EncryptIfNotEmpty(string plain) =>
            string.IsNullOrEmpty(plain) ? string.Empty : EncryptionService.Encrypt(plain);

        /// <summary>
        /// Returns empty both for an empty field and for ciphertext that TryDecrypt rejects, so a
        /// secret that cannot be decrypted reads as unset rather than failing the whole load.
        /// </summary>
        private static string DecryptOrEmpty(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return string.Empty;
            return EncryptionService.TryDecrypt(cipher, out var plain) ? plain ?? string.Empty : string.Empty;
        }
    }
}
