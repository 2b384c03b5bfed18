/*
 * Checks how UserSettingsService stores settings: a full round trip, moving plain-text secrets to
 * encrypted fields, normalising connection strings, and refusing a tampered secret. All cases
 * share the one settings file at SettingsPath, and Dispose resets it after each test.
 */
using System.Text.Json.Nodes;
using Prilenia.Data.Enums;
using Prilenia.Services;
using Prilenia.UI.Services;

namespace Prilenia.Tests;

public class SettingsTests : IDisposable
{
    private static readonly string Dir = Path.GetDirectoryName(UserSettingsService.SettingsPath)!;

    public void Dispose() => TestSupport.ResetSettings();

    [Fact]
    public void Save_then_load_keeps_every_field_and_writes_secrets_encrypted()
    {
        // Gives every property a value different from its current one, chosen by runtime type.
        // Null values fall through to the later arms, so a nullable date gets a fixed date, and
        // anything else gets v- followed by the property name.
        var s = new UserSettings();
        foreach (var p in typeof(UserSettings).GetProperties())
            p.SetValue(s, p.GetValue(s) switch
            {
                bool b => !b,
                int i => i + 7,
                double d => d + 1.5,
                decimal m => m + 2.25m,
                DatabaseMode => DatabaseMode.Network,
                _ when p.PropertyType == typeof(DateTime?) => new DateTime(1980, 5, 17),
                _ => "v-" + p.Name,
            });
        UserSettingsService.Save(s);

        var loaded = UserSettingsService.Load();
        // Every property, secrets included, comes back equal, so the encrypted fields decrypt to
        // what was saved.
        foreach (var p in typeof(UserSettings).GetProperties())
            Assert.Equal(p.GetValue(s), p.GetValue(loaded));
        // Yet none of the three secret values appears in the file as written.
        var json = File.ReadAllText(UserSettingsService.SettingsPath);
        Assert.DoesNotContain("v-AIApiKey", json);
        Assert.DoesNotContain("v-ClaudeApiKey", json);
        Assert.DoesNotContain("v-NetworkConnection", json);
    }

    [Fact]
    public void Legacy_plaintext_secrets_are_read_and_rewritten_encrypted()
    {
        Directory.CreateDirectory(Dir);
        // A file in the older layout, with secrets stored under their plain names.
        File.WriteAllText(UserSettingsService.SettingsPath,
            """{ "ClaudeApiKey": "claude-plain", "AIApiKey": "ai-plain", "NetworkConnection": "Host=localhost", "Theme": "Dark" }""");

        var s = UserSettingsService.Load();
        Assert.Equal(("claude-plain", "ai-plain", "Host=localhost", "Dark"), (s.ClaudeApiKey, s.AIApiKey, s.NetworkConnection, s.Theme));
        // Loading rewrote the file: neither the plain key names nor their values remain, and the
        // next load still returns the key.
        var json = File.ReadAllText(UserSettingsService.SettingsPath);
        foreach (var plain in new[] { "\"ClaudeApiKey\"", "\"AIApiKey\"", "\"NetworkConnection\"", "claude-plain", "ai-plain", "Host=localhost" })
            Assert.DoesNotContain(plain, json);
        Assert.Equal("claude-plain", UserSettingsService.Load().ClaudeApiKey);
    }

    [Fact]
    public void Connection_string_cases()
    {
        string Local(string c) => UserSettingsService.GetConnectionString(new UserSettings { LocalConnection = c });
        // Network mode returns the network string unchanged.
        Assert.Equal("Host=localhost;Database=p", UserSettingsService.GetConnectionString(
            new UserSettings { DatabaseMode = DatabaseMode.Network, NetworkConnection = "Host=localhost;Database=p" }));
        // Relative file names are resolved in the settings folder, and other options such as
        // Cache=Shared are dropped. A blank Data Source falls back to Prilenia.db. The key is
        // matched without regard to case, and an absolute path is kept. A bare file name is taken
        // as the path.
        Assert.Equal("Data Source=" + Path.Combine(Dir, "FinanceApp.db"), Local("Data Source=FinanceApp.db;Cache=Shared"));
        Assert.Equal("Data Source=" + Path.Combine(Dir, "Prilenia.db"), Local("Data Source= ;Cache=Shared"));
        Assert.Equal("Data Source=/srv/data/a.db", Local("data source=/srv/data/a.db"));
        Assert.Equal("Data Source=" + Path.Combine(Dir, "budget.db"), Local("budget.db"));
    }

    [Fact]
    public void Tampered_secret_fails_to_decrypt_and_loads_empty()
    {
        // Encrypt returns Base64, and flipping the lowest bit of the last byte is enough for
        // TryDecrypt to fail.
        var bytes = Convert.FromBase64String(EncryptionService.Encrypt("secret"));
        bytes[^1] ^= 1;
        var tampered = Convert.ToBase64String(bytes);
        Assert.False(EncryptionService.TryDecrypt(tampered, out _));

        UserSettingsService.Save(new UserSettings { ClaudeApiKey = "secret", Theme = "Dark" });
        var json = JsonNode.Parse(File.ReadAllText(UserSettingsService.SettingsPath))!;
        // Put the tampered text into the saved file in place of the good ciphertext.
        json["ClaudeApiKeyEncrypted"] = tampered;
        File.WriteAllText(UserSettingsService.SettingsPath, json.ToJsonString());
        var s = UserSettingsService.Load();
        // The broken key loads as empty while the other settings still load.
        Assert.Equal(("", "Dark"), (s.ClaudeApiKey, s.Theme));
    }
}
