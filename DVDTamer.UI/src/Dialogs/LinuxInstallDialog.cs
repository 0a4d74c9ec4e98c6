using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// The one window for "this needs a program that isn't installed" on Linux: VLC on the way in,
/// HandBrakeCLI on the way in. One copy of the layout instead of one per tool.
///
/// "Give up" means different things because the two tools are different:
///   VLC is required, so giving up quits the app and the caller stays out;
///   HandBrake is optional, so giving up leaves the caller alone and everything else still works
///     (MKV, and the built-in MP4). Hence the label and the return value.
/// </summary>
public sealed class LinuxInstallDialog : Window
{
    private readonly Func<string?> _check;
    private readonly TextBlock _result;
    private readonly Button _install;
    private bool _installing;
    private bool _closedTrue;

    /// <param name="why">What the tool is used for, one line, shown under the heading.</param>
    /// <param name="giveUp">What the cancel button reads: "Quit" for a required tool, "Cancel" for an optional one.</param>
    /// <param name="check">Null when the tool is present now. Called again after an install and after a manual install.</param>
    /// <param name="canLocate">Offer "Locate..." for a tool that can be installed somewhere we can't see (HandBrakeCLI in Snap).</param>
    private LinuxInstallDialog(LinuxTool tool, string heading, string why, string giveUp,
                               Func<string?> check, bool canLocate)
    {
        _check = check;
        Title = heading;
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        var command = LinuxPackages.Command(tool);
        var graphical = LinuxPackages.GraphicalInstall(tool);
        var help = LinuxPackages.HelpUrl(tool);

        _result = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FFB74D")),
            TextWrapping = TextWrapping.Wrap,
        };

        var commandPanel = new StackPanel { Spacing = 8 };
        // With no known package command there is no text box or Copy button, and the help button
        // becomes the main route.
        if (command is not null)
        {
            commandPanel.Children.Add(Dim(graphical is not null
                ? "Click Install (you'll be asked for your password), or run this in a terminal:"
                : "Run this in a terminal, then click Check again:"));

            var box = new TextBox
            {
                Text = command,
                IsReadOnly = true,
                FontFamily = new FontFamily("monospace"),
                Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
                Foreground = Brushes.White,
            };
            var copy = Btn("Copy");
            copy.Click += async (_, _) =>
            {
                // Clipboard can be null; then Copy does nothing and shows no message.
                if (Clipboard is null) return;
                await Clipboard.SetTextAsync(command);
                _result.Text = "Copied. Paste it into a terminal, then click Check again.";
            };

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            row.Children.Add(box);
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);
            commandPanel.Children.Add(row);
        }
        else
        {
            commandPanel.Children.Add(Dim($"Your distribution ({LinuxPackages.DistroName ?? "unknown"}) doesn't have a package DVD Tamer knows. The page below says how to install it; then click Check again."));
        }

        if (tool == LinuxTool.Vlc)
            commandPanel.Children.Add(Dim("Use your distribution's VLC: the Flatpak and Snap versions can't be used by other programs."));

        _install = Btn("Install");
        _install.IsVisible = graphical is not null;
        // The button is visible only when graphical is non-null, so Value is read only when an
        // install command exists.
        _install.Click += async (_, _) => await InstallAsync(graphical!.Value);

        var again = Btn("Check again");
        again.Click += (_, _) => Recheck();

        // The same button opens the help page either way; only the label changes.
        var openPage = Btn(command is null ? "Open install page" : "Help");
        openPage.Click += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(help) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                // The browser might not open at all, so show the address too.
                _result.Text = $"Couldn't open the browser: {ex.Message}. The page is {help}";
            }
        };

        // HandBrakeCLI can be installed somewhere we can't see on disk (the Snap), so we also
        // offer to be told where it is.
        var locate = Btn("Locate...");
        locate.IsVisible = canLocate;
        locate.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Find HandBrakeCLI",
                AllowMultiple = false,
            });
            if (files.Count == 0) return;
            // A picked file with no local path, such as a portal or remote item, is ignored rather
            // than saved.
            var path = files[0].TryGetLocalPath();
            if (path is null) return;
            // The path is saved before Recheck, so the check sees it, and it is kept even if the
            // check then fails.
            SettingsService.Current.HandBrakeCliPath = path;
            SettingsService.Save();
            Recheck();
        };

        var giveUpButton = Btn(giveUp);
        giveUpButton.Click += (_, _) =>
        {
            // Ignored mid-install; otherwise closes with false, which the VLC caller treats as
            // quit.
            if (!_installing) Close(false);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = heading, FontSize = 18, FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                },
                new TextBlock
                {
                    Text = why,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#DDDDDD")),
                },
                commandPanel,
                _result,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { openPage, locate, _install, again, giveUpButton },
                },
            },
        };

        // Don't let the user close the window mid-install: the install is still running and the
        // window would go away under it.
        Closing += (_, e) =>
        {
            if (_installing) e.Cancel = true;
        };
    }

    private static Button Btn(string text) => new() { Content = text, Padding = new Thickness(12, 6) };

    private static TextBlock Dim(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#9A9A9A")),
    };

    /// <summary>Close if the tool is now present; otherwise say what's wrong and stay open.</summary>
    private bool Recheck()
    {
        // The check returns null when the tool is present; any other value is the text shown to
        // the user.
        var missing = _check();
        if (missing is null) { Close(true); return true; }
        _result.Text = missing;
        return false;
    }

    /// <summary>Run the distro's install command in a shell, with the desktop's own password prompt.</summary>
    private async Task InstallAsync((string Exe, string[] Args) run)
    {
        // While this is set, both the give-up button and the window's own close are refused until
        // the process exits.
        _installing = true;
        _install.IsEnabled = false;
        _result.Text = "Installing... enter your password when asked. This can take a minute.";

        var last = "";
        int code;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(run.Exe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in run.Args) psi.ArgumentList.Add(a);

            using var p = System.Diagnostics.Process.Start(psi)!;
            // Both streams feed one variable, so last ends up holding the most recent non-blank
            // line from either. Only that line is shown on failure.
            p.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data; };
            p.ErrorDataReceived  += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data; };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            await p.WaitForExitAsync();
            code = p.ExitCode;
        }
        catch (Exception ex)
        {
            // If the process fails to start, this falls through to the generic message, with the
            // exception text in place of program output.
            code = -1;
            last = ex.Message;
        }

        // These are reset on every path, including a failed start, so the window can always be
        // closed or retried afterwards.
        _installing = false;
        _install.IsEnabled = true;

        // Recheck runs before any error text is chosen, so a working tool closes the dialog even
        // if the installer reported a failure.
        if (Recheck()) return;

        // Exit 126/127 are the shell reporting the auth helper was cancelled or not found.
        _result.Text = code switch
        {
            126 => "The install was cancelled. Click Install again, or run the command in a terminal.",
            127 => "Your desktop couldn't ask for the password. Copy the command, run it in a terminal, then click Check again.",
            0   => $"The install finished, but it's still missing: {_check()}",
            _   => $"The install didn't work ({last.Trim()}). Copy the command and run it in a terminal to see why, then click Check again.",
        };
    }

    /// <returns>Whether VLC is usable in the end. False means the user gave up, so the caller must not let the app start.</returns>
    public static Task<bool> RequireVlcAsync(Window owner)
    {
        var dialog = new LinuxInstallDialog(
            LinuxTool.Vlc,
            heading: "DVD Tamer needs VLC",
            why: "DVD Tamer shows each disc's own menus with VLC, so it has to be installed before DVD Tamer can start. It's a one-time install.",
            giveUp: "Quit",
            check: () => VlcLocator.CheckSystemVlc(SettingsService.Current.VlcPath, out var why) is not null ? null : why,
            canLocate: false);
        return Show(dialog, owner);
    }

    /// <returns>Whether HandBrakeCLI is usable, so a caller that needs the program bundled can act on it.</returns>
    public static Task<bool> RequireHandBrakeAsync(Window owner)
    {
        var dialog = new LinuxInstallDialog(
            LinuxTool.HandBrakeCli,
            heading: "HandBrake presets need HandBrakeCLI",
            why: "To encode with your HandBrake presets, DVD Tamer runs HandBrake's command-line program, HandBrakeCLI. Install it once to use this; until then MKV and the built-in MP4 work as they are.",
            giveUp: "Cancel",
            check: () => DVDTamer.Core.Ripping.EncoderLocator.FindHandBrakeCli() is not null
                ? null : "HandBrakeCLI still isn't installed.",
            canLocate: true);
        return Show(dialog, owner);
    }

    /// <summary>
    /// Without an owner there is no modal result, so the outcome comes from the Closed event and
    /// the flag the Close override records. Closing by the title bar never goes through that
    /// override, so it yields false.
    /// </summary>
    private static Task<bool> Show(LinuxInstallDialog dialog, Window? owner)
    {
        if (owner is not null) return dialog.ShowDialog<bool>(owner);

        var tcs = new TaskCompletionSource<bool>();
        dialog.Closed += (_, _) => tcs.TrySetResult(dialog._closedTrue);
        dialog.Show();
        return tcs.Task;
    }

    // Window.Close(object?) hands its argument to ShowDialog's result; it is also remembered
    // here for a dialog shown without an owner.
    public new void Close(object? result)
    {
        _closedTrue = result is true;
        base.Close(result);
    }
}
