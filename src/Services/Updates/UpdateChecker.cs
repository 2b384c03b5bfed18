using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilenia.Services.Updates;

public class UpdateInfo
{
    [JsonPropertyName("version")] public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotesUrl { get; set; }

    public bool IsNewerThan(Version current) => Parse(LatestVersion) is { } latest && latest > current;

    /// <summary>The version with its "v" prefix, if any, dropped; null when it is not a version.</summary>
    internal static Version? Parse(string? text) =>
        Version.TryParse(text?.TrimStart('v', 'V'), out var v) ? v : null;
}

public class UpdateChecker
{
    private const string VendorFeed = "https://updates.vendor.example/latest.json";

    /// <summary>
    /// Reads the feed ({"version", "downloadUrl", "releaseNotesUrl"}) from the vendor, or from
    /// PRILENIA_UPDATE_FEED when set; null when it can't be read or names no version.
    /// </summary>
    public async Task<UpdateInfo?> GetLatestAsync()
    {
        var feed = Environment.GetEnvironmentVariable("PRILENIA_UPDATE_FEED") is { Length: > 0 } f ? f : VendorFeed;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var info = JsonSerializer.Deserialize<UpdateInfo>(await http.GetStringAsync(feed), JsonSerializerOptions.Web);
            return UpdateInfo.Parse(info?.LatestVersion) is null ? null : info;
        }
        catch
        {
            return null;
        }
    }
}
