/*
 * Builds the licence dialog in code and shows it: a line describing the current licence, a key
 * field, a message line, and Activate and Close buttons. Activate hands the typed key to
 * LicenseActivator.ActivateAsync and shows the returned message in green or red. It then re-reads
 * Program.LicenseInfo, so the top line changes only when an activation has succeeded and set a new
 * licence.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace Prilenia.UI.Services;

/// <summary>
/// The server's JSON reply deserialises into this type; LicenseActivator rejects a reply whose
/// Licensee is blank.
/// </summary>
public class LicenseInfo
{
    public string? Licensee { get; set; }
    public bool CanUpdate { get; set; }
}

public static class LicenseDialogLauncher
{
    /// <summary>
    /// A small dialog with the current licence and a key field; Activate asks the licence server
    /// through LicenseActivator.
    /// </summary>
    public static async Task ShowAsync()
    {
        var current = new TextBlock { Text = Describe(Program.LicenseInfo), FontWeight = FontWeight.SemiBold };
        var key     = new TextBox { Watermark = "Licence key" };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var activate = new Button { Content = "Activate" };
        var close    = new Button { Content = "Close" };

        var window = new Window
        {
            Title = "Licence",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    current, key, message,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { activate, close }
                    }
                }
            }
        };

        activate.Click += async (_, _) =>
        {
            // The button stays disabled while the request runs, so a second click cannot start
            // another activation. ActivateAsync returns its failures as text instead of throwing,
            // so the button is enabled again afterwards.
            activate.IsEnabled = false;
            var (ok, text) = await LicenseActivator.ActivateAsync(key.Text);
            activate.IsEnabled = true;
            message.Text = text;
            message.Foreground = Brush.Parse(ok ? "#1A7A3C" : "#C0392B");
            // This re-reads the licence after every attempt; a failed attempt leaves
            // Program.LicenseInfo as it was, so this line does not change.
            current.Text = Describe(Program.LicenseInfo);
        };
        close.Click += (_, _) => window.Close();

        // With a classic desktop main window the dialog is modal over it; otherwise it opens
        // non-modally and ShowAsync returns without waiting for it to close.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is not null) await window.ShowDialog(owner);
        else window.Show();
    }

    private static string Describe(LicenseInfo? info) =>
        info is null ? "No licence" : $"Licensed to {info.Licensee}";
}
