/*
 * Shows the real MainWindow with a MainWindowViewModel in the headless session and drives it as a
 * user would. The tests find named controls, click the row buttons in the title and queue lists,
 * and send key presses and mouse clicks to the overlay canvas. BindingErrors collects binding
 * warnings while the window is shown, so a name used in the window's XAML that the view model
 * lacks fails the test. The async tests prepare the view model in the program's order: VLC first
 * where the video is needed, then RunFirstLaunchAsync, then LoadDiscAsync on the test disc.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using DVDTamer.UI.Controls;
using DVDTamer.UI.ViewModels;
using DVDTamer.UI.Views;

namespace DVDTamer.UI.Tests;

[Collection("Avalonia")]
public class MainWindowTests
{
    [Fact]
    public void MainWindowLoadsItsXamlAndBindsEveryNameToTheViewModel() => Ui.Run(() =>
    {
        // Disposing at the end of the lambda puts the previous log sink back.
        using var errors = new BindingErrors();
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();

        Assert.IsType<VlcImageView>(window.FindControl<Control>("VideoView"));
        Assert.NotNull(window.FindControl<Canvas>("OverlayCanvas"));
        Assert.NotNull(window.FindControl<ItemsControl>("TitleList")!.ItemTemplate);
        Assert.NotNull(window.FindControl<ItemsControl>("QueueList")!.ItemTemplate);
        // The window is closed before the error check, so warnings raised while closing are
        // counted too.
        window.Close();
        Assert.Empty(errors.Seen);
    });

    [Fact]
    public void TitleRowsQueueAndJobRowsRemoveThroughTheirOwnButtons() => Ui.Run(async () =>
    {
        using var errors = new BindingErrors();
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.RunFirstLaunchAsync();
        await vm.LoadDiscAsync(TestDisc.Root);
        // Runs layout so the list templates build their rows before the test searches them for
        // buttons.
        window.UpdateLayout();

        var titleList = window.FindControl<ItemsControl>("TitleList")!;
        var plus = titleList.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, "+")).ToList();
        Assert.Equal(3, plus.Count);
        // The second "+" belongs to the second title, which is why the job's DvdTitle is 2.
        Click(plus[1]);
        window.UpdateLayout();
        var job = Assert.Single(vm.QueueGroups[0].Items);
        Assert.Equal(2, job.Job.DvdTitle);

        var queueList = window.FindControl<ItemsControl>("QueueList")!;
        // Each queue row's buttons carry the row's item as CommandParameter; of those, the one
        // showing ✕ removes it.
        var remove = queueList.GetLogicalDescendants().OfType<Button>().Where(b => b.CommandParameter == job);
        Click(Assert.Single(remove, b => Equals(b.Content, "✕")));
        Assert.Empty(vm.QueueGroups[0].Items);
        window.Close();
        // Every row's binding names meet the view models.
        Assert.True(errors.Seen.Count == 0, string.Join("\n", errors.Seen));
    });

    [Fact]
    public void MenuButtonsOnTheOverlayAndTheKeysSteerAndQueue() => Ui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.InitializeVlcAsync(null);
        await vm.RunFirstLaunchAsync();
        await vm.LoadDiscAsync(TestDisc.Root);
        var canvas = window.FindControl<Canvas>("OverlayCanvas")!;
        // Waits up to 60 seconds for the overlay to hold three boxes, one per menu button on the
        // test disc's title menu.
        await WaitAsync(() => canvas.Children.Count == 3, 60);
        var items = vm.QueueGroups[0].Items;
        // The menu takes keys once its two-second lead-in has played.
        await Task.Delay(3000);

        // Down moves the highlight to the second button; Q queues the highlighted button.
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        // Q is sent only after the Down command has finished, so Q queues the moved highlight and
        // not button 1.
        await WaitAsync(() => vm.NavDownCommand.ExecutionTask is { IsCompleted: true }, 20);
        window.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        await WaitAsync(() => items.Count == 1, 20);
        Assert.Equal(2, items[0].Job.DvdTitle);

        // A click on the third box on the menu queues its title.
        var box = canvas.Children[2];
        // Converts the box's centre into window coordinates for the mouse events; the
        // null-forgiving operator turns a failed conversion into an exception.
        var centre = box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        await WaitAsync(() => items.Count == 2, 20);
        Assert.Equal(3, items[1].Job.DvdTitle);
        window.Close();
    });

    static async Task WaitAsync(Func<bool> done, int seconds)
    {
        // Polls every 100 ms until the condition holds or the time is up.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) await Task.Delay(100);
        // Checks once more after the loop, so a condition that became true at the deadline still
        // passes.
        Assert.True(done(), "timed out");
    }

    static void Click(Button button)
    {
        // Runs the bound command directly after checking CanExecute, without raising a click, so
        // only the command and its parameter are tested.
        Assert.True(button.Command!.CanExecute(button.CommandParameter));
        button.Command.Execute(button.CommandParameter);
    }
}
