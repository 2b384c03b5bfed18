using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.UI;
using Prilenia.UI.Services;

[assembly: AvaloniaTestApplication(typeof(Prilenia.Tests.TestSupport))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prilenia.Tests;

/// <summary>
/// Keeps every test's settings and databases in one temporary folder, never the user's: the
/// settings folder follows XDG_CONFIG_HOME, set before anything reads it.
/// </summary>
public static class TestSupport
{
    public static readonly string Root =
        Path.Combine(Path.GetTempPath(), "prilenia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // The update check and licence activation never reach the vendor from a test.
        Environment.SetEnvironmentVariable("PRILENIA_UPDATE_FEED", "http://127.0.0.1:9/updates/latest.json");
        Environment.SetEnvironmentVariable("PRILENIA_LICENSE_SERVER", "http://127.0.0.1:9/license");
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Removes settings.json so the next Load starts from the defaults.</summary>
    public static void ResetSettings()
    {
        if (File.Exists(UserSettingsService.SettingsPath)) File.Delete(UserSettingsService.SettingsPath);
    }

    /// <summary>Settings on a new local database file of their own, saved as the user's settings.</summary>
    public static UserSettings NewSettings()
    {
        ResetSettings();
        var s = new UserSettings { LocalConnection = $"Data Source={Path.Combine(Root, Guid.NewGuid().ToString("N"))}.db" };
        UserSettingsService.Save(s);
        return s;
    }

    /// <summary>The program's own container on a new database, with its schema created.</summary>
    public static IServiceProvider NewServices()
    {
        var settings = NewSettings();
        var services = App.BuildServices(settings);
        App.InitializeDatabase(services, settings);
        return services;
    }

    public static AppDbContext NewDb() => NewServices().GetRequiredService<AppDbContext>();
}
