using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Views;

public partial class MainWindow : Window
{
    // One row per title on the disc: name and status on the left, play / queue links on the right.
    private static readonly FuncDataTemplate<object> DiscRowTemplate = new((_, _) => BuildDiscRow());

    private static Control BuildDiscRow()
    {
        // The star column takes the leftover width and the Auto column fits the buttons, so a long
        // title is trimmed with an ellipsis instead of pushing the buttons out.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Bind(ToolTip.TipProperty, new Binding("FolderPath"));

        var texts = new StackPanel();
        row.Children.Add(texts);

        var title = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFE6E6E6),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        texts.Children.Add(title);

        var status = new TextBlock { FontSize = 11 };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("IsHidden") { Converter = ViewModels.Brushes.HiddenOrNormal });
        texts.Children.Add(status);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        var play = new Button { Content = "▶" };
        play.Classes.Add("link");
        ToolTip.SetTip(play, "Play in the player");
        // The row's DataContext is the title, so the command is found through the enclosing Window.
        play.Bind(Button.CommandProperty, WindowCommand("PreviewTitleCommand"));
        // An empty path binds the row's own item, so the command receives the title that was
        // clicked.
        play.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(play);

        var enqueue = new Button();
        enqueue.Classes.Add("link");
        // The label comes from each item, so it can differ per title.
        enqueue.Bind(ContentControl.ContentProperty, new Binding("QueueLabel"));
        ToolTip.SetTip(enqueue, "Add to the queue");
        enqueue.Bind(Button.CommandProperty, WindowCommand("QueueTitleCommand"));
        enqueue.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(enqueue);

        return row;
    }

    // Commands live on the window's MainWindowViewModel, not on the row's item.
    private static Binding WindowCommand(string command) =>
        new($"{nameof(DataContext)}.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        };
}
