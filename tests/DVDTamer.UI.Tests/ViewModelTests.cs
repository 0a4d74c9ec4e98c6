/*
 * Works MainWindowViewModel without a window. OpenAsync prepares it as the program does: VLC is
 * started only on request, the output list is filled, and then the test disc is loaded.
 * QueueAllThreeAsync sets up a rip of all three titles as MKV into a fresh temp folder, using the
 * chosen menu level. It returns only once CanRip is true. The rip tests then check the files
 * written, a name-check dialog that cancels the rip, and a cancel in mid-rip. The name-check test
 * gives the dialog an owner the same way DialogTests does: it writes a desktop lifetime into
 * Application's private field and clears it in finally.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using DVDTamer.UI.Dialogs;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Tests;

/// <summary>The main window's jobs on its view model alone: open the test disc, queue, name, rip.</summary>
[Collection("Avalonia")]
public class ViewModelTests
{
    static async Task<MainWindowViewModel> OpenAsync(bool vlc = false)
    {
        var vm = new MainWindowViewModel();
        // Only the first test asks for VLC, because queuing the highlighted button needs the
        // player showing the menu.
        if (vlc) await vm.InitializeVlcAsync(null);
        // As the program starts: the output list is filled before a disc is opened.
        await vm.RunFirstLaunchAsync();
        await vm.LoadDiscAsync(TestDisc.Root);
        return vm;
    }

    static async Task WaitAsync(Func<bool> done, int seconds)
    {
        // Polls every 100 ms until the time is up, then asserts once more so a late success still
        // passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) await Task.Delay(100);
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void OpenTheTestDiscListsItsTitlesGuessesTheShowAndReadsTheMenu() => Ui.Run(async () =>
    {
        var vm = await OpenAsync(vlc: true);
        Assert.True(vm.HasDisc);
        // The test disc's titles come back as numbers 1, 2 and 3, in order.
        Assert.Equal([1, 2, 3], vm.Titles.Select(t => t.Ttn));
        Assert.True(vm.IsTvShow);
        Assert.Equal("Test Show", vm.ShowTitle);
        Assert.Equal("1", vm.Season);
        // The player starts on the title menu with its first button highlighted.
        vm.QueueHighlightedCommand.Execute(null);
        // Button 1 is highlighted at start, so queuing the highlight queues title 1.
        Assert.Equal(1, Assert.Single(vm.QueueGroups[0].Items).Job.DvdTitle);
        // The background reading names the titles from the menu's buttons.
        await WaitAsync(() => !vm.QueueGroups[0].Scouting, 300);
        Assert.Contains(vm.Titles, t => t.Label.Contains("Episode Two"));
        vm.Shutdown();
    });

    [Fact]
    public void AFolderThatIsNoDvdGivesAMessageNotACrash() => Ui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        // An empty folder, which has nothing a DVD needs.
        var folder = Directory.CreateTempSubdirectory("dvdtamer-nodvd-").FullName;
        await vm.LoadDiscAsync(folder);
        Assert.False(vm.HasDisc);
        Assert.StartsWith("Could not read this disc", vm.Status);
        Directory.Delete(folder);
    });

    [Fact]
    public void QueueTitlesEditNamesRemoveAndClear() => Ui.Run(async () =>
    {
        var vm = await OpenAsync();
        var disc = vm.QueueGroups[0];
        vm.QueueTitleCommand.Execute(vm.Titles[1]);
        var item = Assert.Single(disc.Items);
        Assert.True(vm.Titles[1].IsQueued);
        // Queuing a title that is already queued adds no second item.
        vm.QueueTitleCommand.Execute(vm.Titles[1]);
        Assert.Single(disc.Items);

        // A name typed by hand names the file; the show's title names its folder.
        item.Name = "The Pilot";
        Assert.Contains("The Pilot", item.RelativePath);
        vm.ShowTitle = "Other Show";
        Assert.Contains(Path.Combine("Other Show", "Season 01"), item.RelativePath);
        item.Role = ContentRole.Episode;
        item.Episode = "4";
        // Once the role is Episode, episode "4" appears in the path as "e04".
        Assert.Contains("e04", item.RelativePath);

        foreach (var row in vm.Titles) vm.QueueTitleCommand.Execute(row);
        Assert.Equal(3, disc.Items.Count);
        vm.RemoveQueueItemCommand.Execute(item);
        Assert.Equal(2, disc.Items.Count);
        // Removing the item also clears the queued flag on its title row.
        Assert.False(vm.Titles[1].IsQueued);
        vm.ClearQueueCommand.Execute(null);
        Assert.Empty(disc.Items);
        vm.QueueTitleCommand.Execute(vm.Titles[0]);
        // Removing the disc group empties it, and the queue heading reports the queue as empty.
        vm.RemoveDiscCommand.Execute(disc);
        Assert.Empty(disc.Items);
        Assert.Equal("Queue (empty)", vm.QueueHeading);
    });

    static async Task<(MainWindowViewModel vm, string root)> QueueAllThreeAsync(MenuExportLevel level)
    {
        var vm = await OpenAsync();
        var root = Directory.CreateTempSubdirectory("dvdtamer-rip-").FullName;
        vm.QueueGroups[0].OutputRoot = root;
        // With FilesDirectly off, the rip test below finds its files under TV Shows, the show and
        // Season 01, beneath the root.
        vm.QueueGroups[0].FilesDirectly = false;
        // MKV output, so the rip test can count the results as *.mkv files.
        vm.SelectedOutput = vm.OutputChoices.First(o => o.Key == OutputFormats.Mkv);
        // The caller picks the menu level: Full for the menu bundle check, Off where no menu
        // export is wanted.
        vm.SelectedMenuLevel = MenuLevelChoice.For(level);
        foreach (var row in vm.Titles) vm.QueueTitleCommand.Execute(row);
        // The online look-up holds the rip until it is done.
        await WaitAsync(() => vm.CanRip, 60);
        return (vm, root);
    }

    [Fact]
    public void RipWritesThreeFilesAtTheirLibraryPathsAndTheMenuBesideThem() => Ui.Run(async () =>
    {
        var (vm, root) = await QueueAllThreeAsync(MenuExportLevel.Full);
        await vm.RipCommand.ExecuteAsync(null);

        var items = vm.QueueGroups[0].Items;
        Assert.All(items, q => Assert.Equal(RipJobStatus.Done, q.Job.Status));
        var files = Directory.GetFiles(root, "*.mkv", SearchOption.AllDirectories);
        // One MKV file per queued title.
        Assert.Equal(3, files.Length);
        // The show's folder takes the catalogue's year when the look-up found it.
        Assert.All(files, f => Assert.Matches(@"/TV Shows/Test Show( \(\d{4}\))?/Season 01/", f));
        Assert.All(items, q => Assert.True(File.Exists(q.Job.OutputFile)));
        // With the Full menu level, exactly one .ovmz bundle is written, inside the season folder.
        var bundle = Assert.Single(Directory.GetFiles(root, "*.ovmz", SearchOption.AllDirectories));
        Assert.Contains("/Season 01/", bundle);
        Directory.Delete(root, true);
    });

    [Fact]
    public void ANameToCheckOpensTheNameCheckFirstAndBackReturnsToTheQueueUnripped() => Ui.Run(async () =>
    {
        var (vm, root) = await QueueAllThreeAsync(MenuExportLevel.Off);
        var items = vm.QueueGroups[0].Items;
        // At least one item needs its name checked, so the rip opens the name-check dialog before
        // ripping anything.
        Assert.Contains(items, q => q.NeedsCheck);
        // The dialog needs the program's main window as its owner; the test session starts with no desktop lifetime.
        var owner = new Window();
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = owner });
        owner.Show();
        try
        {
            var rip = vm.RipCommand.ExecuteAsync(null);
            // Waits up to 10 seconds for the dialog to open under the owner window.
            await WaitAsync(() => owner.OwnedWindows.OfType<NameCheckDialog>().Any(), 10);
            var check = owner.OwnedWindows.OfType<NameCheckDialog>().Single();
            check.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Back to the queue"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await rip;
        }
        finally
        {
            lifetime.SetValue(Application.Current, null);
            owner.Close();
        }

        // Going back leaves every job queued and nothing written under the root.
        Assert.All(items, q => Assert.Equal(RipJobStatus.Queued, q.Job.Status));
        Assert.Empty(Directory.GetFileSystemEntries(root));
        // Non-recursive delete, which succeeds only because the root is still empty.
        Directory.Delete(root);
    });

    [Fact]
    public void CancelStopsTheRipKeepsTheQueueAndLeavesNothingHalfWritten() => Ui.Run(async () =>
    {
        var (vm, root) = await QueueAllThreeAsync(MenuExportLevel.Off);
        var jobs = vm.QueueGroups[0].Items.Select(q => q.Job).ToList();
        var rip = vm.RipCommand.ExecuteAsync(null);
        // Waits until a job is actually ripping, so the cancel lands on a running rip.
        await WaitAsync(() => jobs.Any(j => j.Status == RipJobStatus.Ripping), 30);
        vm.CancelRipCommand.Execute(null);
        await rip;

        Assert.False(vm.IsRipping);
        Assert.Equal(3, vm.QueueGroups[0].Items.Count);
        Assert.Contains(jobs, j => j.Status != RipJobStatus.Done);
        var kept = jobs.Where(j => j.Status == RipJobStatus.Done).Select(j => Path.GetFullPath(j.OutputFile!));
        // The files on disk must be exactly the outputs of the jobs that finished. Paths are made
        // full and sorted on both sides, so the order in which files are listed does not matter.
        Assert.Equal(kept.Order(), Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(Path.GetFullPath).Order());
        Directory.Delete(root, true);
    });
}
