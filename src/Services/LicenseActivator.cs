using System.Net.Http.Json;
using System.Text.Json;

namespace Prilenia.UI.Services;

/// <summary>
/// Sends a licence key to the vendor's licence server and keeps the licence it returns. Only the
/// server decides; nothing here makes or accepts a key on its own.
/// </summary>
public static class LicenseActivator
{
    private const string VendorServer = "https://licensing.vendor.example";

    /// <summary>The vendor's server, unless PRILENIA_LICENSE_SERVER names another.</summary>
    public static string ServerAddress =>
        (Environment.GetEnvironmentVariable("PRILENIA_LICENSE_SERVER") is { Length: > 0 } s ? s : VendorServer).TrimEnd('/');

    /// <summary>
    /// POSTs {"key": …} to {server}/activate. A 2xx reply naming the licensee sets
    /// Program.LicenseInfo; anything else leaves it as it was and says why.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ActivateAsync(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return (false, "Enter a licence key.");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var reply = await http.PostAsJsonAsync($"{ServerAddress}/activate", new { key = key.Trim() });
            var body = await reply.Content.ReadAsStringAsync();
            if (!reply.IsSuccessStatusCode)
                return (false, ErrorText(body) ?? $"Activation refused ({(int)reply.StatusCode}).");

            var info = JsonSerializer.Deserialize<LicenseInfo>(body, JsonSerializerOptions.Web);
            if (string.IsNullOrWhiteSpace(info?.Licensee))
                return (false, "The licence server sent a reply that is not a licence.");
            Program.LicenseInfo = info;
            return (true, $"Activated. Licensed to {info.Licensee}.");
        }
        catch (JsonException)
        {
            return (false, "The licence server sent a reply that is not a licence.");
        }
        catch (Exception)
        {
            return (false, "The licence server could not be reached. Check the connection and try again.");
        }
    }

    private static string? ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }
}
