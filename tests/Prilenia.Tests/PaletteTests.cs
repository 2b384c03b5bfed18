/*
 * Drives the main window headlessly, and its view models directly, to check the Ctrl+K command
 * palette, the F1 help overlay, licence activation and the update banner. Key presses go through
 * the real window, so focus and key handling are part of what is checked. The two network cases
 * start a local HttpListener with Serve, point the app at it through an environment variable, and
 * put the old variable value back in finally. Pump drains the Avalonia dispatcher in a polling
 * loop, so async loads and timed checks can finish before assertions read view-model state.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.Data;
using Prilenia.Data.Models;
using Prilenia.UI;
using Prilenia.UI.Services;
using Prilenia.UI.ViewModels;
using Prilenia.UI.Views;

namespace Prilenia.Tests;

public class PaletteTests
{
    [AvaloniaFact]
    public void Palette_lists_pages_actions_and_active_accounts_filters_and_runs()
    {
        // A fresh container per test. The inactive account is seeded so the palette can be shown
        // to leave it out.
        var services = TestSupport.NewServices();
        var db = services.GetRequiredService<AppDbContext>();
        db.Accounts.AddRange(new Account { Name = "Everyday Checking" }, new Account { Name = "Old Savings", IsActive = false });
        db.SaveChanges();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();

        // Ctrl+K on the window opens the palette as the main view model's overlay content.
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        var palette = Assert.IsType<CommandPaletteViewModel>(main.OverlayContent);
        // Account items arrive after an async load, so wait for the first one before counting
        // kinds. Pump gives up after its default 6 s and returns false.
        Assert.True(Pump(() => palette.Items.Any(i => i.Kind == "Account")));
        // Sixteen pages, the same count as the sidebar route table in StartTests.
        Assert.Equal(16, palette.Items.Count(i => i.Kind == "Page"));
        // This is a sequence comparison, so the three actions must also come in this order.
        Assert.Equal(["Add transaction", "Sync all banks", "Licence"], palette.Items.Where(i => i.Kind == "Action").Select(i => i.Label));
        Assert.Equal(["Everyday Checking"], palette.Items.Where(i => i.Kind == "Account").Select(i => i.Label));

        // Each page item opens the page of its own title and closes the palette.
        foreach (var page in palette.Items.Where(i => i.Kind == "Page").ToList())
        {
            // Running an item closes the overlay, so the same palette is put back before each run.
            main.ShowOverlay(palette);
            palette.RunCommand.Execute(page);
            Assert.Equal(page.Label, main.PageTitle);
            Assert.False(main.IsOverlayVisible);
        }

        // Through the view: the query box has focus, typing filters, Enter runs the first match.
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        // Read the overlay again after reopening instead of reusing the earlier reference, and
        // wait again for the account items.
        palette = Assert.IsType<CommandPaletteViewModel>(main.OverlayContent);
        Assert.True(Pump(() => palette.Items.Any(i => i.Kind == "Account")));
        // Upper-case text still matches, so the filter ignores case. No page or action label
        // contains this text.
        window.KeyTextInput("CHECKING");
        Assert.Equal(["Everyday Checking"], palette.Items.Select(i => i.Label));
        // Enter runs the first match, here the only one, and an account item leads to the Accounts
        // page.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.IsType<AccountsViewModel>(main.CurrentView);
        Assert.False(main.IsOverlayVisible);

        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        // Escape closes the palette straight after opening it.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(main.IsOverlayVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Help_toggles_closes_and_opens_the_full_guide()
    {
        var services = TestSupport.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();

        // Esc closes help after any earlier use, here a page and the palette.
        window.KeyPressQwerty(PhysicalKey.Digit3, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        window.KeyTextInput("tra");
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        Assert.IsType<HelpViewModel>(main.OverlayContent);
        // Run queued dispatcher work before sending Escape to the help overlay.
        Dispatcher.UIThread.RunJobs();
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(main.IsOverlayVisible);
        // F1 toggles: the first press opens help and the second closes it.
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        Assert.False(main.IsOverlayVisible);

        // The full guide closes the overlay and lands on Settings with its Help section active.
        main.OpenHelpCommand.Execute(null);
        ((HelpViewModel)main.OverlayContent).OpenFullGuideCommand.Execute(null);
        Assert.False(main.IsOverlayVisible);
        Assert.Equal("Help", Assert.IsType<SettingsViewModel>(main.CurrentView).ActiveSection);
        window.Close();
    }

    [Fact]
    public async Task Licence_activation_goes_to_the_server_and_keeps_no_licence_it_refuses()
    {
        var requests = new List<string>();
        // Each request is recorded as method, path and body. Every reply is a 403 whose JSON error
        // text the activator must pass back as its message.
        var server = Serve(c =>
        {
            requests.Add($"{c.Request.HttpMethod} {c.Request.Url!.AbsolutePath} {new StreamReader(c.Request.InputStream).ReadToEnd()}");
            Reply(c, 403, "{\"error\":\"Activation refused\"}");
        }, out var url);
        var saved = Environment.GetEnvironmentVariable("PRILENIA_LICENSE_SERVER");
        // The activator appends /activate to this base, as the recorded path shows.
        Environment.SetEnvironmentVariable("PRILENIA_LICENSE_SERVER", url + "license");
        // Cleared first, so a refusal can be seen to leave no licence behind.
        Program.LicenseInfo = null;
        try
        {
            // A blank key is turned down before any request is made, so the request list stays
            // empty.
            var (ok, message) = await LicenseActivator.ActivateAsync("  ");
            Assert.False(ok);
            Assert.Equal("Enter a licence key.", message);
            Assert.Empty(requests);

            (ok, message) = await LicenseActivator.ActivateAsync("TEST-KEY");
            Assert.False(ok);
            Assert.Equal("Activation refused", message);
            Assert.Equal(["POST /license/activate {\"key\":\"TEST-KEY\"}"], requests);
            Assert.Null(Program.LicenseInfo);

            // With the listener closed the connection fails. The message reports the server as
            // unreachable, and still no licence is kept.
            server.Close();
            (ok, message) = await LicenseActivator.ActivateAsync("TEST-KEY");
            Assert.False(ok);
            Assert.Contains("could not be reached", message);
            Assert.Null(Program.LicenseInfo);
        }
        finally
        {
            // Closing here also stops the listener when an assertion failed before the earlier
            // Close.
            server.Close();
            // Restoring null removes the variable when it was not set before.
            Environment.SetEnvironmentVariable("PRILENIA_LICENSE_SERVER", saved);
        }
    }

    // Feed and settings are process-wide, so each case needs a main window of its own, one after
    // another (the check starts 2 s after construction).
    [AvaloniaFact]
    public void Update_banner_shows_a_newer_version_until_dismissed_and_nothing_else()
    {
        // The handler reads this at each request, so changing it between checks changes what the
        // feed serves. Null makes the feed answer 503.
        string? version = "v1.2.0";
        var served = 0;
        var feed = Serve(c =>
        {
            // Doubled braces are literal braces in the interpolated JSON.
            Reply(c, version is null ? 503 : 200, $"{{\"version\":\"{version}\",\"downloadUrl\":\"http://127.0.0.1/get\"}}");
            // Counted after the reply, using Interlocked because the handler runs on a pool
            // thread.
            Interlocked.Increment(ref served);
        }, out var url);
        var saved = Environment.GetEnvironmentVariable("PRILENIA_UPDATE_FEED");
        Environment.SetEnvironmentVariable("PRILENIA_UPDATE_FEED", url + "latest.json");
        Program.LicenseInfo = null;
        var services = TestSupport.NewServices();
        // Resolves another main view model and waits until the feed has served one more request
        // than before. It then allows up to 300 ms for the banner and returns the view model
        // either way, leaving the caller to assert.
        MainWindowViewModel Check()
        {
            var before = served;
            var vm = services.GetRequiredService<MainWindowViewModel>();
            Pump(() => served > before);
            // For the cases that expect no banner, these 300 ms are the whole wait after the
            // reply.
            Pump(() => vm.IsUpdateAvailable, 300);
            return vm;
        }
        try
        {
            // The leading v is accepted: v1.2.0 reads as newer than the running version, which
            // 1.0.0 below matches.
            var shown = Check();
            Assert.True(Pump(() => shown.IsUpdateAvailable));
            Assert.Equal("v1.2.0", shown.UpdateAvailableVersion);
            Assert.Equal("http://127.0.0.1/get", shown.UpdateDownloadUrl);
            shown.DismissUpdateCommand.Execute(null);
            Assert.False(shown.IsUpdateAvailable);

            // The dismissal outlives the view model, so a new window no longer shows the same
            // version.
            Assert.False(Check().IsUpdateAvailable);   // dismissed
            version = "1.0.0";
            Assert.False(Check().IsUpdateAvailable);   // the running version
            version = null;
            Assert.False(Check().IsUpdateAvailable);   // feed down
        }
        finally
        {
            feed.Close();
            Environment.SetEnvironmentVariable("PRILENIA_UPDATE_FEED", saved);
        }
    }

    // ── Helpers ──
    private static bool Pump(Func<bool> done, int ms = 6000)
    {
        // Runs UI-thread jobs every 20 ms until done holds or ms milliseconds pass. Done is
        // checked once more at the end, so a condition that turns true on the last pass still
        // returns true.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        return done();
    }

    private static HttpListener Serve(Action<HttpListenerContext> handle, out string url)
    {
        // Port 0 lets the OS pick a free loopback port. The probe is stopped at once and
        // HttpListener takes that port, because its prefix needs an explicit number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Background accept loop that handles one request at a time. It catches exceptions from
        // the handler, and the one GetContextAsync throws once the listener closes; IsListening
        // then ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
                try { handle(await listener.GetContextAsync()); } catch { }
        });
        return listener;
    }

    private static void Reply(HttpListenerContext c, int status, string json)
    {
        // Status and content type are set before the body is written, because writing starts the
        // response. Close sends the response and ends the exchange.
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
        c.Response.Close();
    }
}
