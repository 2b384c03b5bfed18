namespace Prilenia.UI.Services;

public class LicenseInfo
{
    public bool CanUpdate { get; set; }
}

public static class LicenseDialogLauncher
{
    public static Task ShowAsync() => Task.CompletedTask; // SKELETON
}
