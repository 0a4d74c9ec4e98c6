/*
 * Dialog shown when VLC cannot be located: the user can re-detect, pick a VLC folder, open the VLC
 * download page, or cancel, which ends the application. Re-detect and browse both go through
 * AttemptDetectionAndCopy, which asks VlcLocator for an install. With a system-wide libvlc it
 * checks for the DVD plugin and saves a user-chosen path. Otherwise it copies the DVD libraries
 * into an app-local plugins folder. On success the dialog fills its result properties and closes
 * with true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.Dialogs;

public partial class VlcNotFoundDialog : Window
{
    /// <summary>
    /// Browse sets this before detection runs, so it can hold the chosen folder even when detection
    /// fails.
    /// </summary>
    public string? SelectedPath { get; private set; }
    /// <summary>
    /// Stays null while the dialog is open; it becomes true on success and false on cancel.
    /// </summary>
    public bool? Result { get; private set; }
    /// <summary>
    /// Set only on the system-libvlc success path.
    /// </summary>
    public string? PluginPath { get; private set; }

    public VlcNotFoundDialog()
    {
        InitializeComponent();

        // On Linux the default help text is replaced with package-manager install commands.
        if (OperatingSystem.IsLinux())
        {
            HowText.Text =
                "DVD Tamer uses VLC to play the disc's menus. Install it with your package manager, then click Re-Detect:" +
                Environment.NewLine +
                "   Debian / Ubuntu:  sudo apt install vlc" + Environment.NewLine +
                "   Fedora:  sudo dnf install vlc" + Environment.NewLine +
                "   Arch:  sudo pacman -S vlc";
        }
    }

    /// <summary>
    /// A null overridePath lets VlcLocator search on its own; a non-null value is the folder the
    /// user picked.
    /// </summary>
    private void AttemptDetectionAndCopy(string? overridePath = null)
    {
        var discovered = VlcLocator.LocateVlc(overridePath);

        // A missing plugin path counts as not found, because both success branches need it.
        if (!discovered.Found || string.IsNullOrWhiteSpace(discovered.PluginPath))
        {
            SetStatus("VLC not found. Please install VLC or choose a folder.");
            return;
        }

        if (VlcLocator.UsesSystemLibVlc)
        {
            // With a system-wide libvlc there is nothing to sync. Verify the DVD plugin
            // (libdvdnav) is present instead - without it disc menus never work.
            if (!DvdNavChecker.PluginsPresent(discovered.PluginPath))
            {
                SetStatus("VLC was found, but without its DVD plugin (libdvdnav). Install the full VLC package (on Debian/Ubuntu: vlc-plugin-base).");
                return;
            }

            // Only a folder the user picked is saved to settings; automatic detection leaves them
            // unchanged.
            if (overridePath != null)
            {
                SettingsService.Current.VlcPath = overridePath;
                SettingsService.Save();
            }

            PluginPath = discovered.PluginPath;
            SelectedPath = discovered.VlcRoot;
            Result = true;
            Close(true);
            return;
        }

        // The folder follows the OS: Windows gives win-x64, macOS gives osx-x64, and any other OS
        // gives linux-x64.
        string ridFolder = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win-x64" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx-x64" : "linux-x64";
        string localPluginsDir = Path.Combine(Path.Combine(AppContext.BaseDirectory, "libvlc", ridFolder), "plugins");
        // The plugins folder and its parents are created if missing; if it already exists, nothing
        // changes.
        Directory.CreateDirectory(localPluginsDir);

        SetStatus("Syncing VLC plugins…");
        VlcLocator.CopyDvdLibraries(discovered.PluginPath, localPluginsDir);

        SetStatus("VLC detected and plugins synced.");
        SelectedPath = discovered.VlcRoot;
        Result = true;
        Close(true);
    }

    /// <summary>
    /// The control is looked up on every access, and the code assumes StatusText exists in the
    /// markup.
    /// </summary>
    private TextBlock Status => this.FindControl<TextBlock>("StatusText")!;

    private void SetStatus(string text)
    {
        Status.Text = text;
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select VLC Installation Folder",
            AllowMultiple = false
        });

        // An empty list means the user dismissed the picker.
        if (folders.Count == 0) return;

        string? selectedPath = folders[0].Path.LocalPath;
        if (string.IsNullOrWhiteSpace(selectedPath)) return;

        SelectedPath = selectedPath;
        SetStatus("Detecting VLC in selected folder…");
        AttemptDetectionAndCopy(selectedPath);
    }

    private void Redetect_Click(object? sender, RoutedEventArgs e)
    {
        SetStatus("Re-detecting VLC…");
        AttemptDetectionAndCopy();
    }

    private void Download_Click(object? sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = "https://www.videolan.org/vlc/", UseShellExecute = true });
        SetStatus("After installing VLC, return here and click Re-Detect.");
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Result = false;
        Close(false);
        // After closing, cancel terminates the whole process with exit code 0.
        Environment.Exit(0);
    }
}
