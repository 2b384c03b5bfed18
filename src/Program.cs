using Avalonia;
using Prilenia.UI.Services;

namespace Prilenia.UI;

public static class Program
{
    /// <summary>The activated licence; null while the program has none.</summary>
    public static LicenseInfo? LicenseInfo { get; set; }

    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
