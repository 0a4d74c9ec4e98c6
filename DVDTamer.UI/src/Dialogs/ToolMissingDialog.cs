/*
 * Shows a modal window saying an external encoder (HandBrakeCLI or ffmpeg) was not found, with
 * install steps for the current platform and four buttons. The dialog returns true only when a
 * recheck through EncoderLocator finds the tool, after the user either picks a file or says it is
 * installed. Close, Escape and closing the window itself all return false. A picked path is
 * written to the shared settings and saved before that recheck.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DVDTamer.UI.Dialogs;

public sealed class ToolMissingDialog : Window
{
    private ToolMissingDialog(string tool, string message)
    {
        // Any tool name other than exactly "HandBrakeCLI" is treated as ffmpeg for the link, the
        // steps and the settings path that Locate writes.
        var isHandBrake = tool == "HandBrakeCLI";
        var url = isHandBrake
            ? "https://handbrake.fr/downloads2.php"
            : "https://ffmpeg.org/download.html";
        // Nested conditionals pick one of four instruction texts: the tool (HandBrake or ffmpeg)
        // crossed with the platform (Windows or anything else).
        var steps = isHandBrake
            ? OperatingSystem.IsWindows()
                ? "Download the command-line version (HandBrakeCLI) for Windows, unzip it, " +
                  "and put HandBrakeCLI.exe in C:\\Program Files\\HandBrake (next to " +
                  "HandBrake.exe), or choose it with \"Locate...\"."
                : "Install it with your package manager (for example: sudo apt install " +
                  "handbrake-cli), or choose it with \"Locate...\"."
            : OperatingSystem.IsWindows()
                ? "Download a Windows build (for example from gyan.dev), unzip it to " +
                  "C:\\ffmpeg so C:\\ffmpeg\\bin\\ffmpeg.exe exists, or choose ffmpeg.exe " +
                  "with \"Locate...\"."
                : "Install it with your package manager (for example: sudo apt install " +
                  "ffmpeg), or choose it with \"Locate...\".";

        Title = $"{tool} needed";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        // Feedback line that stays empty until a button reports a problem.
        var result = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FFB74D")),
            TextWrapping = TextWrapping.Wrap
        };

        var get = new Button { Content = "Open download page", Padding = new Avalonia.Thickness(12, 6) };
        get.Click += (_, _) =>
        {
            // UseShellExecute = true hands the URL to the OS so it opens in the default browser;
            // if that fails, the URL is shown in the feedback line so the user can open it by
            // hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { result.Text = $"Couldn't open the browser: {ex.Message}. The page is {url}"; }
        };

        var locate = new Button { Content = "Locate...", Padding = new Avalonia.Thickness(12, 6) };
        locate.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Find {tool}",
                AllowMultiple = false
            });
            // Cancelling the picker gives zero files, and TryGetLocalPath gives null for a
            // non-local item; both cases return without touching settings.
            var path = files.Count == 0 ? null : files[0].TryGetLocalPath();
            if (path == null) return;
            if (isHandBrake) SettingsService.Current.HandBrakeCliPath = path;
            else SettingsService.Current.FfmpegPath = path;
            // The path is saved before the Found check, so it stays in settings even when that
            // check then fails.
            SettingsService.Save();
            if (Found(isHandBrake)) Close(true);
            else result.Text = "That doesn't look like the right program.";
        };

        var check = new Button { Content = "I've installed it", Padding = new Avalonia.Thickness(12, 6) };
        check.Click += (_, _) =>
        {
            // Repeats the same locator check, for a tool installed while the dialog was open.
            if (Found(isHandBrake)) Close(true);
            else result.Text = $"{tool} still wasn't found. Check the folder, or use \"Locate...\".";
        };

        // IsCancel makes Escape trigger this button, so Escape also returns false.
        var close = new Button { Content = "Close", Padding = new Avalonia.Thickness(12, 6), IsCancel = true };
        close.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = $"{tool} needed", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#DDDDDD"))
                },
                new TextBlock
                {
                    Text = steps,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#9A9A9A")),
                    FontSize = 12
                },
                result,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { get, locate, check, close }
                }
            }
        };
    }

    private static bool Found(bool handBrake) =>
        handBrake ? EncoderLocator.FindHandBrakeCli() != null : EncoderLocator.FindFfmpeg() != null;

    /// <summary>
    /// The constructor is private, so callers await this method, which shows the dialog modally
    /// over owner and returns the bool passed to Close.
    /// </summary>
    public static Task<bool> ShowAsync(Window owner, string tool, string message) =>
        new ToolMissingDialog(tool, message).ShowDialog<bool>(owner);
}
