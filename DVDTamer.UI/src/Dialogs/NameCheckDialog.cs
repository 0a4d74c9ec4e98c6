using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// The pre-rip review sheet: shows the names to check at once, each with a ▶
/// that plays it (switching disc if needed), and lets the names be edited
/// right there. Back returns to the queue; Rip starts the rip.
/// </summary>
public sealed class NameCheckDialog : Window
{
    private NameCheckDialog(
        IReadOnlyList<QueueItemViewModel> items,
        Func<QueueItemViewModel, bool> canPreview,
        Func<QueueItemViewModel, Task> preview)
    {
        Title = "Quick check before ripping";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 760;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        SolidColorBrush muted = new(Color.Parse("#9A9A9A"));
        StackPanel rows = new() { Spacing = 10 };
        foreach (QueueItemViewModel item in items)
        {
            // The row's DataContext is the item, so the name and episode bindings below edit the
            // queue item directly.
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), DataContext = item };

            StackPanel text = new() { Spacing = 3 };
            text.Children.Add(new TextBlock
            {
                Text = item.Source + Why(item),
                Foreground = muted,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
            // Items with episode choices get a picker bound to SelectedEpisode; any other item
            // gets a free-text box bound to Name.
            if (item.HasEpisodeChoices)
            {
                text.Children.Add(new ComboBox
                {
                    ItemsSource = item.EpisodeChoices,
                    [!SelectingItemsControl.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedEpisode") { Mode = Avalonia.Data.BindingMode.TwoWay },
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });
            }
            else
            {
                text.Children.Add(new TextBox
                {
                    PlaceholderText = "Name",
                    [!TextBox.TextProperty] = new Avalonia.Data.Binding("Name") { Mode = Avalonia.Data.BindingMode.TwoWay }
                });
            }
            row.Children.Add(text);

            // Playing is disabled when canPreview says no, and the tooltip then tells the user to
            // open the item's disc first.
            Button play = new()
            {
                Content = "▶",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                IsEnabled = canPreview(item)
            };
            // canPreview is called again here, so it should return the same answer both times
            // while the dialog is built.
            ToolTip.SetTip(play, canPreview(item)
                ? "Play it in the player to see what it is (switches to its disc if another one is showing)"
                : "Open its disc to play it");
            // preview is awaited inside the click handler, so the dialog stays open and modal
            // while the player switches disc or starts.
            play.Click += async (_, _) => await preview(item);
            Grid.SetColumn(play, 1);
            row.Children.Add(play);

            rows.Children.Add(row);
        }

        Button rip = new()
        {
            Content = "Rip",
            Padding = new Thickness(18, 6),
            Background = new SolidColorBrush(Color.Parse("#E50914")),
            Foreground = Avalonia.Media.Brushes.White,
            IsDefault = true
        };
        // Rip is the default button, so Enter starts the rip; Back is the cancel button, so Escape
        // returns to the queue.
        rip.Click += (_, _) => Close(true);
        Button back = new() { Content = "Back to the queue", Padding = new Thickness(14, 6), IsCancel = true };
        back.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "Quick check before ripping", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brushes.White },
                new TextBlock
                {
                    Text = items.Count == 1
                        ? "This name is probably fine as it is. DVD Tamer just couldn't confirm it from the disc, so have a quick look. Change it if it's wrong, or rip as it is."
                        : $"These {items.Count} names are probably fine as they are. DVD Tamer just couldn't confirm them from the disc, so have a quick look. Change any that are wrong, or rip as they are.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#DDDDDD"))
                },
                new ScrollViewer { MaxHeight = 520, Content = rows },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { back, rip }
                }
            }
        };
    }

    /// <summary>Why this name couldn't be confirmed from the disc.</summary>
    private static string Why(QueueItemViewModel item)
    {
        switch (item.Job.NameSource)
        {
            case Core.Ripping.NameSource.MetadataByOrder:
                return "  ·  episode number from disc order";
            case Core.Ripping.NameSource.Placeholder:
                // For Placeholder names the reason is worked out from the name's prefix, compared
                // ordinally and case-sensitively; a name the user edits loses its prefix and falls
                // back to the general reason.
                if (item.Name.StartsWith("Hidden", StringComparison.Ordinal))
                {
                    return "  ·  its menu button has no words";
                }

                if (item.Name.StartsWith("Off-Menu", StringComparison.Ordinal))
                {
                    return "  ·  no menu leads to it";
                }

                // Placeholder names with neither prefix, and every other source, share the general
                // reason below.
                break;
        }

        return "  ·  no name on the disc's menus";
    }

    /// <summary>True when the user chose Rip; false when they went back to the
    /// queue to fix names. Names are edited in place through the rows' bindings.</summary>
    public static Task<bool> ShowAsync(
        Window owner,
        IReadOnlyList<QueueItemViewModel> items,
        Func<QueueItemViewModel, bool> canPreview,
        Func<QueueItemViewModel, Task> preview)
        => new NameCheckDialog(items, canPreview, preview).ShowDialog<bool>(owner);
}
