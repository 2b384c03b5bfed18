namespace Prilenia.Services.Updates;

public class UpdateInfo
{
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public bool IsNewerThan(Version current) => false; // SKELETON
}

public class UpdateChecker
{
    public Task<UpdateInfo?> GetLatestAsync() => Task.FromResult<UpdateInfo?>(null); // SKELETON
}
