/*
 * Shows a modal window that asks where one disc's rip should go and returns the answer. AskAsync
 * builds the window and awaits ShowDialog. OK closes it with a DestinationChoice made from the
 * trimmed path, the direct-placement flag and the two folder names; Cancel, or OK with a blank
 * path, closes it with null. The Browse handler opens the folder picker at the nearest existing
 * folder of the typed path, or else of the last output root in settings. The Movies and TV name
 * boxes start from the current settings and can be edited only while the library option is
 * selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DVDTamer.Core.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// Where the rip goes. One option builds a library in the chosen folder,
/// movies and TV in their Plex folders; the other puts the files directly
/// into the chosen folder for sites with their own conventions.
/// </summary>
public sealed class DestinationDialog : Window
{
    private readonly TextBox _path;
    private readonly RadioButton _library;
    private readonly RadioButton _direct;
    private readonly TextBox _movies, _tv;

    /// <summary>
    /// folder may be null and then shows as an empty box. filesDirectly decides which of the two
    /// radio buttons starts checked.
    /// </summary>
    private DestinationDialog(string discName, string folder, bool filesDirectly, bool otherDiscsQueued)
    {
        Title = "Destination";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        var dim = new SolidColorBrush(Color.Parse("#9A9A9A"));
        var light = new SolidColorBrush(Color.Parse("#DDDDDD"));

        _path = new TextBox { Text = folder ?? "", PlaceholderText = "Choose a folder" };

        var browse = new Button { Content = "Browse...", Padding = new Thickness(12, 5) };
        browse.Click += async (_, _) =>
        {
            // Both start-folder lookups finish before the picker opens. If the typed path and the
            // saved output root both give null, the picker opens at its own default location.
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = $"Where should {discName} go?",
                SuggestedStartLocation = await StartFolderAsync(_path.Text)
                    ?? await StartFolderAsync(SettingsService.Current.LastOutputRoot)
            });
            // Only the first picked folder is used. A folder with no local file-system path leaves
            // the box unchanged.
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } local) _path.Text = local;
        };
        // Browse is docked right and added first, so the path box, as the last child, fills the
        // remaining width.
        var pathRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(browse, Dock.Right);
        browse.Margin = new Thickness(8, 0, 0, 0);
        pathRow.Children.Add(browse);
        pathRow.Children.Add(_path);

        var settings = SettingsService.Current;
        _movies = new TextBox { Text = settings.MoviesFolderName, PlaceholderText = "Movies", Width = 170 };
        _tv = new TextBox { Text = settings.TvFolderName, PlaceholderText = "TV Shows", Width = 170 };

        var example = new TextBlock { Foreground = dim, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // A blank box falls back to its default name. With an empty Movies box and "Series" for
        // TV, the text reads "Movies/Title (Year)/...,  Series/Show/Season 01/...".
        void UpdateExample() => example.Text = TextOrDefault(_movies, "Movies") + "/Title (Year)/" + "..." +
            ",  " + TextOrDefault(_tv, "TV Shows") + "/Show/Season 01/" + "...";
        _movies.TextChanged += (_, _) => UpdateExample();
        _tv.TextChanged += (_, _) => UpdateExample();
        // The first call fills the example before any text has been typed.
        UpdateExample();

        TextBlock Label(string text) =>
            new TextBlock { Text = text, Foreground = dim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

        var folderNames = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(28, 0, 0, 0) };
        folderNames.Children.Add(Label("Movies folder"));
        folderNames.Children.Add(_movies);
        folderNames.Children.Add(Label("TV folder"));
        folderNames.Children.Add(_tv);

        var folderNote = new TextBlock
        {
            Text = "Folder names apply to every disc. Also in Preferences > Output.",
            Foreground = dim, FontSize = 12, Margin = new Thickness(28, 0, 0, 0)
        };

        _library = new RadioButton
        {
            GroupName = "layout", IsChecked = !filesDirectly, Foreground = light,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "This is my library folder: make the Plex folders inside it", Foreground = light },
                    example
                }
            }
        };
        // Only _library raises this. The two buttons share the group "layout", so checking _direct
        // unchecks _library, and that change fires the same event.
        void UpdateEnabled() =>
            folderNames.IsEnabled = folderNote.IsEnabled = _library.IsChecked == true;
        _library.IsCheckedChanged += (_, _) => UpdateEnabled();
        // Applies the starting layout, so when filesDirectly is true the folder-name controls open
        // disabled.
        UpdateEnabled();

        _direct = new RadioButton
        {
            GroupName = "layout", IsChecked = filesDirectly, Foreground = light,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Put the files directly in this folder", Foreground = light },
                    new TextBlock
                    {
                        Text = "For your own layout: pick the movie's or season's folder. Files keep their Plex names; movie extras get Plex's suffix (Making Of-behindthescenes.mkv), TV extras a type folder (Featurettes/Making Of.mkv).",
                        Foreground = dim, FontSize = 12, TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        var ok = new Button { Content = "OK", Background = new SolidColorBrush(Color.Parse("#E50914")), Foreground = Brushes.White, Padding = new Thickness(14, 6), IsDefault = true };
        // A whitespace-only path yields null, which the caller cannot tell apart from Cancel. A
        // path of "  D:\Rips  " is returned as "D:\Rips".
        ok.Click += (_, _) => Close(string.IsNullOrWhiteSpace(_path.Text) ? null
            : new DestinationChoice(_path.Text.Trim(), _direct.IsChecked == true,
                TextOrDefault(_movies, "Movies"), TextOrDefault(_tv, "TV Shows")));
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 6), IsCancel = true };
        cancel.Click += (_, _) => Close(null);

        var note = otherDiscsQueued
            ? "Only this disc's files go here. Discs already in the queue keep their own folders; change any of them from the queue."
            : "You can change it later under the queue.";

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = $"Where should {discName} go?", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                pathRow,
                new StackPanel { Spacing = 8, Children = { _library, folderNames, folderNote, _direct } },
                new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Foreground = dim, FontSize = 12 },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, ok } }
            }
        };

        // Starts keyboard focus on OK instead of the path box.
        Opened += (_, _) => ok.Focus();
    }

    /// <summary>
    /// Returns the trimmed text, or the fallback when the box is empty or whitespace.
    /// </summary>
    private static string TextOrDefault(TextBox box, string fallback) =>
        string.IsNullOrWhiteSpace(box.Text) ? fallback : box.Text.Trim();

    /// The nearest existing ancestor of a path, as something the folder picker will open inside.
    private async Task<IStorageFolder?> StartFolderAsync(string? path)
    {
        // Returning null for a blank path lets the Browse handler try the next candidate.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path.Trim());
            // Walks up one level at a time. For "/media/rips/new", where only /media exists, it
            // checks "/media/rips" and then stops at "/media".
            while (!Directory.Exists(full))
            {
                var parent = Path.GetDirectoryName(full);
                // GetDirectoryName returns null at a root, so a path whose root is also missing
                // ends here instead of looping.
                if (string.IsNullOrEmpty(parent) || parent == full) return null;
                full = parent;
            }
            // This can still be null if the storage provider cannot open the folder.
            return await StorageProvider.TryGetFolderFromPathAsync(full);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>null when the user cancels. otherDiscsQueued changes what the note under the field says, and nothing else.</summary>
    public static Task<DestinationChoice?> AskAsync(Window owner, string discName, string? folder, bool filesDirectly, bool otherDiscsQueued) =>
        new DestinationDialog(discName, folder, filesDirectly, otherDiscsQueued).ShowDialog<DestinationChoice?>(owner);
}
