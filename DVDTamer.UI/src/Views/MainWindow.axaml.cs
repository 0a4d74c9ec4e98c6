using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Views;

public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();

        // The row templates are built in code, so they are attached here rather than in the XAML.
        TitleList.ItemTemplate = DiscRowTemplate;
        QueueList.ItemTemplate = new FuncDataTemplate<DiscGroupViewModel>((_, _) => BuildQueueDiscBlock());

        DataContextChanged += (_, _) => Wire();

        // Shuts the view model down when the window is closing.
        Closing += (_, _) => _vm?.Shutdown();

        // Remote navigation keys. Tunneled at the window so arrows drive the overlay
        // buttons even while focus lives in the video control; skipped while a
        // text-entry widget has focus.
        AddHandler(KeyDownEvent, OnRemoteKey, RoutingStrategies.Tunnel);

        // Drag-and-drop load.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (_vm is null) return;
            // Only the first dropped item is loaded; items with no local path are ignored.
            var items = e.DataTransfer.TryGetFiles();
            if (items is not null && items.Length > 0)
            {
                var local = items[0].TryGetLocalPath();
                if (local is not null) await _vm.LoadDiscAsync(local);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void Wire()
    {
        // Detaches from the previous view model first, so a DataContext swap never leaves the old
        // one calling DrawOverlay.
        if (_vm is not null) _vm.OverlayChanged -= DrawOverlay;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is null) return;
        _vm.OverlayChanged += DrawOverlay;
        // The view model pulls frames through this delegate, so it can capture without referring
        // to the view.
        _vm.CaptureFrame = () => VideoView.CaptureRawFrame();
    }

    private void OnRemoteKey(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.KeyModifiers != KeyModifiers.None) return; // chords (Ctrl+O, ...) stay untouched
        // Typing into a text-entry widget, or navigating an open combobox list,
        // must keep the arrow keys.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is TextBox or ComboBox or ComboBoxItem) return;

        var cmd = e.Key switch
        {
            Key.Up => _vm.NavUpCommand,
            Key.Down => _vm.NavDownCommand,
            Key.Left => _vm.NavLeftCommand,
            Key.Right => _vm.NavRightCommand,
            Key.Enter => _vm.NavActivateCommand,
            Key.Q => _vm.QueueHighlightedCommand,
            Key.M => _vm.DiscMenuCommand,
            _ => null,
        };
        if (cmd is null) return;
        // Any mapped key is swallowed even when its command cannot run, so a disabled nav arrow
        // never falls through to the focused control.
        e.Handled = true;
        if (cmd.CanExecute(null)) cmd.Execute(null);
    }

    // Skip degenerate button rects (area below 64 px) and enlarge small ones to a minimum
    // hit area centered on the original rectangle.
    private void DrawOverlay()
    {
        // Clearing runs before the null check, so losing the view model also empties the overlay.
        OverlayCanvas.Children.Clear();
        if (_vm is null) return;
        foreach (var b in _vm.Overlay)
        {
            // Product test, so a 1x200 sliver (area 200) is still drawn and enlarged, while 7x9
            // (area 63) is dropped.
            if (b.Width * b.Height < 64) continue;
            double w = Math.Max(MinHitSize, b.Width);
            double h = Math.Max(MinHitSize, b.Height);
            // Shifts the rectangle left and up by half the growth, so it stays centered; a 10x10
            // button at (100, 50) becomes 22x22 at (94, 44).
            double x = b.X - (w - b.Width) / 2, y = b.Y - (h - b.Height) / 2;
            var r = new Rectangle
            {
                Width = w,
                Height = h,
                Fill = HitFill,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = b.Number,
            };
            // Show the button's tooltip, when it has one.
            if (!string.IsNullOrEmpty(b.Tooltip)) ToolTip.SetTip(r, b.Tooltip);
            r.PointerPressed += OnOverlayPressed;
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            OverlayCanvas.Children.Add(r);
        }
    }

    private async void OnOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Control c || c.Tag is not int n) return;
        var point = e.GetCurrentPoint(c);
        e.Handled = true;
        // Right button plays the button directly; every other button takes the click path.
        if (point.Properties.IsRightButtonPressed)
            await _vm.OverlayPlayAsync(n);
        else
            await _vm.OverlayClickedAsync(n);
    }

    // Floor for the enlarged hit area.
    private const double MinHitSize = 22;

    // Alpha 1 (lowest non-zero): the rectangle is only a click target over the menu art.
    private static readonly Avalonia.Media.IBrush HitFill =
        new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#01000000"), 1);
}
