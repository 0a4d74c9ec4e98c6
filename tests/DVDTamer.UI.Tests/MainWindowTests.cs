using Avalonia.Controls;
using Avalonia.LogicalTree;
using DVDTamer.UI.Controls;
using DVDTamer.UI.Dialogs;
using DVDTamer.UI.ViewModels;
using DVDTamer.UI.Views;

namespace DVDTamer.UI.Tests;

[Collection("Avalonia")]
public class MainWindowTests
{
    [Fact]
    public void Start_splash_loads_the_logo_and_icon() => Ui.Run(() =>
    {
        var splash = new SplashWindow();
        Assert.NotNull(splash.Icon);
        Assert.NotNull(AppAssets.Logo);
    });

    [Fact]
    public void Main_window_loads_its_xaml_and_binds_every_name_to_the_view_model() => Ui.Run(() =>
    {
        using var errors = new BindingErrors();
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();

        Assert.IsType<VlcImageView>(window.FindControl<Control>("VideoView"));
        Assert.NotNull(window.FindControl<Canvas>("OverlayCanvas"));
        Assert.NotNull(window.FindControl<ItemsControl>("TitleList")!.ItemTemplate);
        Assert.NotNull(window.FindControl<ItemsControl>("QueueList")!.ItemTemplate);
        window.Close();
        Assert.Empty(errors.Seen);
    });

    [Fact]
    public void Title_rows_queue_and_job_rows_remove_through_their_own_buttons() => Ui.Run(async () =>
    {
        using var errors = new BindingErrors();
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.RunFirstLaunchAsync();
        await vm.LoadDiscAsync(TestDisc.Root);
        window.UpdateLayout();

        var titleList = window.FindControl<ItemsControl>("TitleList")!;
        var plus = titleList.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, "+")).ToList();
        Assert.Equal(3, plus.Count);
        Click(plus[1]);
        window.UpdateLayout();
        var job = Assert.Single(vm.QueueGroups[0].Items);
        Assert.Equal(2, job.Job.DvdTitle);

        // Every row's binding names meet the view models (a row being removed loses its window, so checked before).
        Assert.True(errors.Seen.Count == 0, string.Join("\n", errors.Seen));

        var queueList = window.FindControl<ItemsControl>("QueueList")!;
        var remove = queueList.GetLogicalDescendants().OfType<Button>().Where(b => b.CommandParameter == job);
        Click(Assert.Single(remove, b => Equals(b.Content, "✕")));
        Assert.Empty(vm.QueueGroups[0].Items);
        window.Close();
    });

    static void Click(Button button)
    {
        Assert.True(button.Command!.CanExecute(button.CommandParameter));
        button.Command.Execute(button.CommandParameter);
    }
}
