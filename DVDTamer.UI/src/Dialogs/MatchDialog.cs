/*
 * A modal window where the user confirms which catalogue entry a disc is. It lists the given
 * candidates, can search again through the caller's search function, and closes with a
 * MatchResult: Pick with the chosen hit, None to keep the edited title, Automatic to drop an
 * earlier choice, or null on Cancel. ShowAsync builds the window and awaits that result. Fill
 * rebuilds the list each time and marks and preselects the current match. RunSearch cancels any
 * earlier search, so only the newest one fills the list.
 */
using System;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DVDTamer.Core.Naming;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// The author looking for the exact disc: find it again, pick what the catalogues
/// found, keep the title they edited, or stop looking.
/// </summary>
public sealed class MatchDialog : Window
{
    /// <summary>Searches the catalogues for the typed query and kind.</summary>
    public delegate Task<List<MetadataCandidate>> SearchFunc(string query, DiscKind kind, CancellationToken ct);

    /// <summary>
    /// The candidate list; each row's Tag carries its MetadataHit, which Selected reads back.
    /// </summary>
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private readonly Button _use;
    /// <summary>
    /// The existing match; Fill uses it to mark and preselect the same provider and id.
    /// </summary>
    private readonly MetadataHit? _current;
    /// <summary>
    /// Token source of the newest search, replaced on every search so older ones can be cancelled.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    private MatchDialog(string title, DiscKind kind, IReadOnlyList<MetadataCandidate> candidates, MetadataHit? current,
                        bool chosen, SearchFunc search)
    {
        _current = current;
        Title = "Catalogue match";
        Width = 640;
        Height = 560;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        var muted = new SolidColorBrush(Color.Parse("#9A9A9A"));
        var foreground = new SolidColorBrush(Color.Parse("#DDDDDD"));

        var query = new TextBox { Text = title, PlaceholderText = "Movie or show name" };
        var movie = new RadioButton { Content = "Movie", GroupName = "kind", IsChecked = kind == DiscKind.Movie, Foreground = foreground };
        var tv = new RadioButton { Content = "TV", GroupName = "kind", IsChecked = kind == DiscKind.TvShow, Foreground = foreground };
        var searchButton = new Button { Content = "Search", Padding = new Thickness(12, 5) };

        var searchRow = new DockPanel { LastChildFill = true };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0) };
        row.Children.Add(movie);
        row.Children.Add(tv);
        row.Children.Add(searchButton);
        DockPanel.SetDock(row, Dock.Right);
        searchRow.Children.Add(row);
        searchRow.Children.Add(query);

        _status = new TextBlock { Foreground = muted, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        _list = new ListBox { Background = new SolidColorBrush(Color.Parse("#1C1C1C")) };
        // Use this is enabled only while the selected row carries a hit. The handler reads _use,
        // which is set further down before Fill can select anything.
        _list.SelectionChanged += (_, _) => _use.IsEnabled = _list.SelectedItem is ListBoxItem i && i.Tag is MetadataHit;
        _list.DoubleTapped += (_, _) =>
        {
            // A double-click picks the hit just as Use this does; double-clicking empty space does
            // nothing.
            if (Selected() is { } hit) Close(new MatchResult(MatchChoice.Pick, hit));
        };

        searchButton.Click += async (_, _) => await RunSearch();
        query.KeyDown += async (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            // Marking Enter handled stops the text box from handling the key any further.
            e.Handled = true;
            await RunSearch();
        };

        var use = new Button
        {
            Content = "Use this",
            Background = new SolidColorBrush(Color.Parse("#E50914")),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 6),
            IsEnabled = false,
        };
        _use = use;
        use.Click += (_, _) =>
        {
            if (Selected() is { } hit) Close(new MatchResult(MatchChoice.Pick, hit));
        };

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 6), IsCancel = true };
        // Closing with null makes ShowAsync return null. IsCancel also lets Escape trigger this
        // button.
        cancel.Click += (_, _) => Close(null);

        var manual = new Button { Content = "It's in no catalogue", Padding = new Thickness(12, 6) };
        ToolTip.SetTip(manual, "Keep the title as it is (edit it on the left) and stop looking it up.");
        // None carries no hit: the caller keeps the title as typed and stops looking it up.
        manual.Click += (_, _) => Close(new MatchResult(MatchChoice.None, null));

        // Only shown when the disc already has a user choice, since Automatic exists to undo that
        // choice.
        var auto = new Button { Content = "Automatic", Padding = new Thickness(12, 6), IsVisible = chosen };
        ToolTip.SetTip(auto, "Forget your choice: DVD Tamer looks the disc up again by itself.");
        auto.Click += (_, _) => Close(new MatchResult(MatchChoice.Automatic, null));

        var footer = new DockPanel { LastChildFill = false };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        left.Children.Add(manual);
        left.Children.Add(auto);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        right.Children.Add(cancel);
        right.Children.Add(use);
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        footer.Children.Add(left);
        footer.Children.Add(right);

        // The intro text is chosen once, from the first candidates; later searches change only the
        // status line.
        var intro = candidates.Count > 0
            ? "What the catalogues found for this disc, best guess first. Pick the right one, or search."
            : "The automatic lookup found nothing. Search for the movie or show.";

        var top = new StackPanel { Spacing = 10 };
        top.Children.Add(new TextBlock { Text = "Which is this disc?", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        top.Children.Add(new TextBlock { Text = intro, Foreground = muted, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        top.Children.Add(searchRow);
        top.Children.Add(_status);

        var page = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Margin = new Thickness(0, 12, 0, 0);
        _list.Margin = new Thickness(0, 10, 0, 0);
        page.Children.Add(top);
        page.Children.Add(footer);
        // The list is added last, so the DockPanel gives it all the space left between the top
        // block and the footer.
        page.Children.Add(_list);

        Content = page;

        Fill(candidates);
        // Focus goes to the list when there is something to pick, otherwise to the query box.
        Opened += (_, _) => (candidates.Count > 0 ? _list : (Avalonia.Controls.Control)query).Focus();

        async Task RunSearch()
        {
            // A blank query is ignored and leaves the status and list as they were.
            if (string.IsNullOrWhiteSpace(query.Text)) return;

            _searchCts?.Cancel();
            // The local cts is kept so the check after the await tests this search's token.
            // Example: search A starts, then B; B cancels A's source, so when A's result arrives
            // it returns without touching the list.
            var cts = _searchCts = new CancellationTokenSource();
            _status.Text = "Searching...";
            searchButton.IsEnabled = false;
            try
            {
                var found = await search(query.Text.Trim(), tv.IsChecked == true ? DiscKind.TvShow : DiscKind.Movie, cts.Token);
                // This drops stale results even when the search function ignores the token and
                // completes anyway.
                if (cts.IsCancellationRequested) return;
                Fill(found);
                // An empty string clears the earlier "Searching..." text once results exist.
                _status.Text = found.Count == 0 ? $"Nothing found for \"{query.Text.Trim()}\". Try fewer words, or the other kind." : "";
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException e)
            {
                // On a network failure the old list stays and only the status shows the error;
                // other exceptions are not caught here.
                _status.Text = $"The search failed: {e.Message}";
            }
            finally
            {
                searchButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Returns null when nothing is selected or the row's Tag is not a hit.
    /// </summary>
    private MetadataHit? Selected() => (_list.SelectedItem as ListBoxItem)?.Tag as MetadataHit;

    /// <summary>
    /// Replaces the whole list with one row per candidate, in the given order, and reselects the
    /// current match if present.
    /// </summary>
    private void Fill(IReadOnlyList<MetadataCandidate> candidates)
    {
        var muted = new SolidColorBrush(Color.Parse("#9A9A9A"));
        var items = new List<ListBoxItem>();
        foreach (var candidate in candidates)
        {
            var hit = candidate.Hit;
            // A candidate counts as current by provider and id, not by name. Example: a current
            // match with provider P and id 42 marks the candidate from P with id 42, whatever its
            // title.
            var current = _current is not null && _current.Provider == hit.Provider && _current.Id == hit.Id;

            var item = new ListBoxItem { Tag = hit };
            var stack = new StackPanel { Spacing = 1 };
            stack.Children.Add(new TextBlock
            {
                Text = (current ? "✓ " : "") + hit.Name + (hit.Year is { } y ? $" ({y})" : ""),
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = current ? FontWeight.SemiBold : FontWeight.Normal,
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"{(hit.Kind == DiscKind.TvShow ? "TV show" : "Movie")} · {hit.Provider} {hit.Id}" +
                       (current ? " · the current match" : "") + $" · found by {candidate.Source}",
                Foreground = muted,
                FontSize = 11,
            });
            item.Content = stack;
            items.Add(item);
        }
        _list.ItemsSource = items;
        // When the current match is not among the rows, nothing is selected, so Use this becomes
        // disabled.
        _list.SelectedItem = items.FirstOrDefault(i => i.Tag is MetadataHit m && _current is not null &&
                                                       _current.Provider == m.Provider && _current.Id == m.Id);
    }

    /// <summary>
    /// Completes with the value passed to Close, which is null for Cancel; the owner is used for
    /// centring and modality.
    /// </summary>
    public static Task<MatchResult?> ShowAsync(Window owner, string title, DiscKind kind, IReadOnlyList<MetadataCandidate> candidates,
                                               MetadataHit? current, bool chosen, SearchFunc search) =>
        new MatchDialog(title, kind, candidates, current, chosen, search).ShowDialog<MatchResult?>(owner);
}
