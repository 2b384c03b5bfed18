using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilenia.Data.Enums;
using Prilenia.Services;
using Prilenia.UI.Services;

namespace Prilenia.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    public static event Action? AppModeChanged;

    // ── Sections ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralSection), nameof(IsHelpSection))]
    private string _activeSection = "General";

    public bool IsGeneralSection => ActiveSection == "General";
    public bool IsHelpSection    => ActiveSection == "Help";

    [RelayCommand] private void ShowSection(string section) => ActiveSection = section;

    // ── General ──
    // "Personal" or "PersonalAndBusiness", as the sidebar status line reads it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppModeIndex))]
    private string _appMode;

    [ObservableProperty] private bool _isAiEnabled;

    /// <summary>The mode list's selection: 0 Personal, 1 Personal and Business.</summary>
    public int AppModeIndex
    {
        get => AppMode == "Personal" ? 0 : 1;
        set => AppMode = value == 0 ? "Personal" : "PersonalAndBusiness";
    }

    // ── Database ──
    /// <summary>The local database file in use; network mode has no file.</summary>
    public string DatabaseFile { get; }
    public string BackupsFolder => DatabaseBackupService.Folder;

    // ── Help ──
    /// <summary>Where CSV files are picked up: the WatchFolder setting, else Import in the settings folder.</summary>
    public string ImportFolder { get; }

    public SettingsViewModel()
    {
        var s = UserSettingsService.Load();
        // Backing fields, so loading saves nothing and raises no event.
        _appMode     = s.AppMode;
        _isAiEnabled = s.IsAiEnabled;
        ImportFolder = string.IsNullOrEmpty(s.WatchFolder)
            ? FolderWatcherService.DefaultFolder
            : s.WatchFolder;
        DatabaseFile = s.DatabaseMode == DatabaseMode.Local
            ? UserSettingsService.GetDatabaseFile(s)
            : "Network mode: the database is on the PostgreSQL server, not in a file here.";
    }

    partial void OnAppModeChanged(string value)
    {
        var s = UserSettingsService.Load();
        s.AppMode = value;
        UserSettingsService.Save(s);
        AppModeChanged?.Invoke();
    }

    partial void OnIsAiEnabledChanged(bool value)
    {
        var s = UserSettingsService.Load();
        s.IsAiEnabled = value;
        UserSettingsService.Save(s);
        MainWindowViewModel.NotifyAiEnabledChanged();
    }
}
