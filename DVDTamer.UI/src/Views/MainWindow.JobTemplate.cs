/*
 * Builds the data template that turns each queued job into one row of controls. The lambda passed
 * to FuncDataTemplate runs for each row the list creates, and that row's QueueItemViewModel
 * becomes its data context, so every binding by property name resolves against the job; only the
 * remove button reaches up to the window's view model. The row is a vertical stack: a header dock,
 * the relative-path line, the details panel, the status line and a thin progress bar. The status
 * line hides itself while Status is null or empty. The bar runs from 0 to its Maximum of 1, so a
 * Progress of 0.25 fills a quarter of it, and its visibility comes from the InProgress converter.
 * Two-way bindings carry the name, the details switch and the chosen episode back into the job.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The job row: the name box with remove, the step-by-step switch, back to
    /// automatic naming and the episode pick beside it; a status line; the
    /// step-by-step settings (role, episode, extra type) while the switch is on;
    /// a warning line when there is one; and the job's progress bar.
    /// </summary>
    private static IDataTemplate BuildJobTemplate() =>
        new FuncDataTemplate<QueueItemViewModel>((_, _) => new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new DockPanel
                {
                    // DockPanel lays out its children in declaration order, and each right-docked
                    // child takes the next slot in from the right edge. Read left to right, the
                    // header is therefore the check marker, the name box, the episode picker, the
                    // reset button, the details switch and, at the far edge, the remove button.
                    // Hidden controls take no room. The name box comes last and has no dock, so
                    // the panel's default last-child fill gives it all the width that is left. A
                    // control added after it would take that fill instead.
                    Children =
                    {
                        new Button
                        {
                            // The row's data context is the job, so the command is looked up on
                            // the data context of the enclosing Window instead. The parameter
                            // binding "." passes the job itself, which tells the one shared
                            // command which row to remove. If the template were shown outside a
                            // Window, the ancestor search would find nothing and the button would
                            // have no command.
                            Classes = { "link" },
                            Content = "✕",
                            [!Button.CommandProperty] = new Binding
                            {
                                Path = "DataContext." + nameof(MainWindowViewModel.RemoveQueueItemCommand),
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Window),
                                },
                            },
                            [!Button.CommandParameterProperty] = new Binding("."),
                            [DockPanel.DockProperty] = Dock.Right,
                            [ToolTip.TipProperty] = "Remove",
                        },
                        // This job's "one step at a time" switch, right there in its header.
                        new ToggleButton
                        {
                            Content = "details",
                            [DockPanel.DockProperty] = Dock.Right,
                            [!ToggleButton.IsCheckedProperty] = new Binding(
                                nameof(QueueItemViewModel.ShowDetails))
                            {
                                Mode = BindingMode.TwoWay,
                            },
                            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                            Foreground = new ImmutableSolidColorBrush(0xFF8A8A8Au),
                            FontSize = 11,
                            Padding = new Thickness(4, 1, 4, 1),
                        },
                        new Button
                        {
                            Classes = { "link" },
                            Content = "↺",
                            [DockPanel.DockProperty] = Dock.Right,
                            [!Visual.IsVisibleProperty] = new Binding(
                                nameof(QueueItemViewModel.IsManual)),
                            [!Button.CommandProperty] = new Binding(
                                nameof(QueueItemViewModel.ResetNamingCommand)),
                            [ToolTip.TipProperty] = "Back to automatic naming",
                        },
                        // TV jobs show their episode choice: a picker over the season list.
                        new ComboBox
                        {
                            Width = 68,
                            FontSize = 12,
                            PlaceholderText = "ep",
                            [DockPanel.DockProperty] = Dock.Right,
                            [!Visual.IsVisibleProperty] = new Binding(
                                nameof(QueueItemViewModel.HasEpisodeChoices)),
                            [!ItemsControl.ItemsSourceProperty] = new Binding(
                                nameof(QueueItemViewModel.EpisodeChoices)),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding(
                                nameof(QueueItemViewModel.SelectedEpisode))
                            {
                                Mode = BindingMode.TwoWay,
                            },
                            ItemTemplate = new FuncDataTemplate<EpisodeChoice>((_, _) => new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // This marker appears only on list entries whose
                                        // HasSuggestion is true, and its tooltip shows Suggestion.
                                        // It lives only in ItemTemplate, which draws the entries
                                        // of the open drop-down. The closed box uses
                                        // SelectionBoxItemTemplate below, which shows just Line,
                                        // so the picked episode is displayed without the marker.
                                        Text = "?",
                                        Foreground = new ImmutableSolidColorBrush(
                                            Color.FromUInt32(0xFFFFAA80u)),
                                        FontWeight = FontWeight.Bold,
                                        [!Visual.IsVisibleProperty] = new Binding(
                                            nameof(EpisodeChoice.HasSuggestion)),
                                        [!ToolTip.TipProperty] = new Binding(
                                            nameof(EpisodeChoice.Suggestion)),
                                    },
                                    new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(EpisodeChoice.Line)) },
                                },
                            }),
                            SelectionBoxItemTemplate = new FuncDataTemplate<EpisodeChoice>((_, _) => new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding(nameof(EpisodeChoice.Line)),
                            }),
                            [ToolTip.TipProperty] =
                                "Pick the episode from the season list " +
                                "(the ones after it follow)",
                        },
                        new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Left,
                            Text = "?",
                            Foreground = new ImmutableSolidColorBrush(0xFFFFB74Du),
                            FontWeight = FontWeight.Bold,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 2, 0),
                            [!Visual.IsVisibleProperty] = new Binding(
                                nameof(QueueItemViewModel.NeedsCheck)),
                            [!ToolTip.TipProperty] = new Binding(
                                nameof(QueueItemViewModel.CheckTip)),
                        },
                        new TextBox
                        {
                            PlaceholderText = "Name",
                            [!TextBox.TextProperty] = new Binding(
                                nameof(QueueItemViewModel.Name))
                            {
                                Mode = BindingMode.TwoWay,
                            },
                            BorderThickness = default,
                            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                            FontSize = 14,
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(
                        nameof(QueueItemViewModel.RelativePath)),
                    Foreground = new ImmutableSolidColorBrush(0xFF7CB342u),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                },
                // The step-by-step settings, shown while the switch above is on.
                new StackPanel
                {
                    Spacing = 4,
                    [!Visual.IsVisibleProperty] = new Binding(
                        nameof(QueueItemViewModel.ShowDetails)),
                    Margin = new Thickness(0, 2, 0, 2),
                    Children =
                    {
                        new TextBlock
                        {
                            // Source is shown read-only and wraps, so a long source never widens
                            // the row. The role, episode and extra-type controls below set no
                            // Mode. In Avalonia, TextBox.Text and SelectedItem default to two-way
                            // binding, so edits made there still flow back into the job.
                            [!TextBlock.TextProperty] = new Binding(
                                nameof(QueueItemViewModel.Source)),
                            Classes = { "dim" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Children =
                            {
                                new ComboBox
                                {
                                    // Roles and ExtraTypes are static, so every row shares the
                                    // same choice lists, and they are assigned directly when the
                                    // row is built rather than bound; only the selection is bound
                                    // per job. The episode box is visible only while IsEpisode is
                                    // true, and the extra-type picker only while IsExtra is true.
                                    ItemsSource = QueueItemViewModel.Roles,
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding(
                                        nameof(QueueItemViewModel.Role)),
                                },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding(
                                        nameof(QueueItemViewModel.Episode)),
                                    Width = 56,
                                    PlaceholderText = "Ep",
                                    [!Visual.IsVisibleProperty] = new Binding(
                                        nameof(QueueItemViewModel.IsEpisode)),
                                },
                                new ComboBox
                                {
                                    ItemsSource = QueueItemViewModel.ExtraTypes,
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding(
                                        nameof(QueueItemViewModel.ExtraType)),
                                    [!Visual.IsVisibleProperty] = new Binding(
                                        nameof(QueueItemViewModel.IsExtra)),
                                },
                            },
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(
                        nameof(QueueItemViewModel.Status)),
                    Foreground = new ImmutableSolidColorBrush(0xFFFFB74Du),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding(
                        nameof(QueueItemViewModel.Status))
                    {
                        Converter = StringConverters.IsNotNullOrEmpty,
                    },
                },
                new ProgressBar
                {
                    [!RangeBase.ValueProperty] = new Binding(
                        nameof(QueueItemViewModel.Progress)),
                    Maximum = 1,
                    Height = 3,
                    [!Visual.IsVisibleProperty] = new Binding(
                        nameof(QueueItemViewModel.Progress))
                    {
                        Converter = ViewModels.Brushes.InProgress,
                    },
                },
            },
        });
}
