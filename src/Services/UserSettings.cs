/*
 * Plain, mutable settings object that the rest of the UI reads and edits. A fresh instance carries
 * the defaults below, and Load returns exactly that when no file exists or the file cannot be
 * read. Secrets live here as plaintext and are encrypted only by UserSettingsService when written.
 * A property added here is persisted only if it is also added to StoredSettings and to the
 * field-by-field copies in both Load and Save.
 */
using Prilenia.Data.Enums;

namespace Prilenia.UI.Services
{
    public class UserSettings
    {
        /// <summary>
        /// When this is Network, GetConnectionString returns NetworkConnection unchanged; any other
        /// value uses LocalConnection.
        /// </summary>
        public DatabaseMode DatabaseMode { get; set; }
        /// <summary>
        /// Only the file name between "Data Source=" and the first ';' is used, and a relative name
        /// such as FinanceApp.db ends up in the settings folder.
        /// </summary>
        public string LocalConnection  { get; set; } = "Data Source=FinanceApp.db";
        /// <summary>
        /// Stored encrypted on disk; an empty value stays empty rather than being encrypted.
        /// </summary>
        public string NetworkConnection { get; set; } = string.Empty;
        public string Theme            { get; set; } = "Light";
        public string Currency         { get; set; } = "USD";
        /// <summary>
        /// Encrypted on save, like NetworkConnection and ClaudeApiKey.
        /// </summary>
        public string AIApiKey         { get; set; } = string.Empty;
        public double WindowWidth      { get; set; } = 1600;
        public double WindowHeight     { get; set; } = 960;
        public bool RememberWindow     { get; set; } = true;

        // Import / categorization behaviour
        public bool AutoCategorizeOnImport { get; set; } = true;
        public bool ShowImportedBadge      { get; set; } = true;
        public string DefaultAccount       { get; set; } = string.Empty;

        // Personal / business / all-accounts mode
        public string AppMode  { get; set; } = "PersonalAndBusiness";
        public string ViewScope { get; set; } = "All";

        // Nav sidebar groups the user has collapsed.
        public string CollapsedNavGroups { get; set; } = "";

        // Background import
        public string WatchFolder       { get; set; } = string.Empty;
        public bool AutoImportEnabled   { get; set; } = true;

        // Auto-backup
        public bool AutoBackupEnabled         { get; set; } = true;

        // The version whose update banner has been dismissed.
        public string DismissedUpdateVersion  { get; set; } = string.Empty;
        public int AutoBackupIntervalDays     { get; set; } = 1;
        public int AutoBackupKeepCount        { get; set; } = 14;
        public bool AutoBackupOnExit          { get; set; } = false;

        // Profile & Goals
        public string ProfileName             { get; set; } = string.Empty;
        public string ProfileEmail            { get; set; } = string.Empty;
        public System.DateTime? DateOfBirth   { get; set; } = null;
        public int PlannedRetirementAge       { get; set; } = 65;
        public string HouseholdType           { get; set; } = "Single";
        public decimal MonthlyIncomeBudget    { get; set; } = 0m;
        public decimal EmergencyFundMonths    { get; set; } = 6m;

        // AI Advisor settings
        public bool IsAiEnabled               { get; set; } = true;
        public string AiProvider              { get; set; } = "claude";
        public string ClaudeApiKey            { get; set; } = string.Empty;
        public bool IsDarkMode                { get; set; } = false;

        public string PendingFirstRunAction   { get; set; } = string.Empty;
    }
}
