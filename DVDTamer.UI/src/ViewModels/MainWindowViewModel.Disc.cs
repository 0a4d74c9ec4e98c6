using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Sync;
using DVDTamer.Playback;
using DVDTamer.UI.Dialogs;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    // ---- playback ------------------------------------------------------------------------------

    /// <summary>Create the VLC engine. This is the slow part (it parses every VLC plugin), so the
    /// window is already on screen when it happens.</summary>
    public async Task InitializeVlcAsync(string? pluginPath)
    {
        // Safe to call more than once; a second call keeps the existing engine and player.
        if (LibVLC is not null) return;
        // A stale plugin cache is rebuilt while the engine is created, then marked as fresh.
        var (engine, player) = await Task.Run(() =>
        {
            var useCache = pluginPath is not null && System.IO.Directory.Exists(pluginPath) && VlcLocator.PluginCacheStale(pluginPath);
            SystemLibVlc.UseVersionedNames();
            LibVLCSharp.Shared.Core.Initialize();
            var options = new List<string> { "--no-osd", "--no-video-title-show" };
            if (useCache) options.Add("--reset-plugins-cache");
            var engine = new LibVLC(options.ToArray());
            if (useCache)
                try { VlcLocator.MarkPluginCache(pluginPath!); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return (engine, new MediaPlayer(engine));
        });
        LibVLC = engine;
        MediaPlayer = player;
        // VLC raises TitleChanged on its own thread, so the handler is posted to the UI thread
        // before it touches bound state.
        MediaPlayer.TitleChanged += (_, e) => Dispatcher.UIThread.Post(() => OnPlayerTitleChanged(e.Title));
    }

    /// <summary>Let go of VLC and our handles while the process is still running.</summary>
    public void Shutdown()
    {
        _discCts?.Cancel();
        _ripCts?.Cancel();
        // Dispose order is player first, then engine, because the player was created from the
        // engine.
        try
        {
            MediaPlayer?.Stop();
            MediaPlayer?.Dispose();
            LibVLC?.Dispose();
        }
        catch (Exception) { /* best effort while closing */ }
        MediaPlayer = null;
        LibVLC = null;
        foreach (var g in QueueGroups) g.Dispose();
        // The current disc is disposed separately only when it has not joined the queue, so no
        // group is disposed twice.
        if (_current is not null && !QueueGroups.Contains(_current)) _current.Dispose();
    }

    [RelayCommand]
    private void Exit()
    {
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private static Avalonia.Controls.Window? MainWindow =>
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        if (MainWindow is null) return;
        await new DVDTamer.UI.Dialogs.AboutWindow().ShowDialog(MainWindow);
    }

    /// <summary>Apply changed settings that make derived values stale: the output-format choices,
    /// the default menu level, the queued names, and the current disc's scout and lookups.</summary>
    private void AfterSettingsChanged()
    {
        LoadOutputChoices();
        // The level selector follows the saved default only when that default changes, so a level
        // chosen by hand is not knocked off.
        if (SettingsService.Current.DefaultMenuLevel != _defaultMenuLevelSeen)
        {
            _defaultMenuLevelSeen = SettingsService.Current.DefaultMenuLevel;
            SelectedMenuLevel = MenuLevelChoice.For(_defaultMenuLevelSeen);
        }
        foreach (var g in QueueGroups) g.RecomputeNames();
        if (_current is null) return;
        // A scout that never started, such as one skipped under the old settings, is started now.
        if (!_current.ScoutStarted) StartScout(_current);
        QueueMetadataRefresh(_current);
    }

    [RelayCommand]
    private Task ShowWelcomeAsync(object? page)
    {
        // XAML CommandParameters arrive as strings unless converted; accept both forms explicitly.
        return ShowWelcomeAtAsync(page switch
        {
            int number => number,
            string text when int.TryParse(text, out var number) => number,
            _ => 0,
        });
    }

    private async Task ShowWelcomeAtAsync(int page)
    {
        if (MainWindow is null) return;
        var wizard = new DVDTamer.UI.Dialogs.WelcomeWizard(page);
        await wizard.ShowDialog(MainWindow);
        // Closing the tutorial counts as having seen it, and a HandBrake import not taken there
        // counts as declined, so neither is offered again on every launch.
        if (!SettingsService.Current.TutorialSeen)
        {
            SettingsService.Current.TutorialSeen = true;
            // The import counts as declined only if nothing was imported while the wizard was
            // open.
            SettingsService.Current.HandBrakeImportDeclined |= !HandBrakePresets.HasImported;
            SettingsService.Save();
        }
        if (wizard.SettingsChanged) AfterSettingsChanged();
    }

    /// <summary>Show the tutorial the first time anyone runs DVD Tamer. Falls through to the
    /// HandBrake import check once the tutorial has been seen.</summary>
    public async Task RunFirstLaunchAsync()
    {
        LoadOutputChoices();
        if (!SettingsService.Current.TutorialSeen) await ShowWelcomeAtAsync(0);
        else await OfferHandBrakeImportAsync();
    }

    /// <summary>Queue a one-time tip for the player column. Shown only once ever, in whatever
    /// order they come up; a later tip queues behind the one on screen instead of replacing it.</summary>
    private void ShowTip(string id, string text, bool setUp = false)
    {
        var seen = SettingsService.Current.SeenTips;
        // A tip is skipped if it was seen in an earlier run or is already waiting in the queue. It
        // is marked as seen when it is queued, not when it is dismissed, so closing the app before
        // dismissing it still counts.
        if (seen.Contains(id) || _tips.Any(t => t.Item1 == id)) return;
        seen.Add(id);
        SettingsService.Save();
        _tips.Enqueue((id, text, setUp));
        // Only an empty tip area starts showing; otherwise the new tip waits behind the one on
        // screen.
        if (TipText is null) NextTip();
    }

    private void NextTip()
    {
        if (_tips.Count == 0)
        {
            TipText = null;
            TipHasAction = false;
            return;
        }
        // The tip on screen stays at the head of the queue until it is dismissed; Peek leaves it
        // there.
        var (_, text, setUp) = _tips.Peek();
        TipText = text;
        TipHasAction = setUp;
    }

    [RelayCommand]
    private void DismissTip()
    {
        if (_tips.Count > 0) _tips.Dequeue();
        NextTip();
    }

    /// <summary>The set-up offer on a tip: dismisses the tip and opens the welcome wizard at
    /// page 2.</summary>
    [RelayCommand]
    private async Task TipSetUpAsync()
    {
        DismissTip();
        await ShowWelcomeAtAsync(WelcomeWizard.PowerUpsPage);
    }

    private void CheckQueueTips()
    {
        if (AllItems.Any(q => q.NeedsCheck))
            ShowTip("first-check", "See the amber ? in the queue? That name came from menu text or disc order alone. "
                + "Hover it to see why, then fix it by editing the name or picking the episode.");
    }

    // ---- opening the disc ----------------------------------------------------------------------

    [RelayCommand]
    private async Task OpenIsoAsync()
    {
        if (MainWindow is null) return;
        var files = await MainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open DVD ISO",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("DVD image") { Patterns = ["*.iso", "*.ISO"] }],
            SuggestedStartLocation = await LastSourceFolderAsync(),
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) await LoadDiscAsync(path);
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        if (MainWindow is null) return;
        var folders = await MainWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open a folder that contains VIDEO_TS",
            AllowMultiple = false,
            SuggestedStartLocation = await LastSourceFolderAsync(),
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) await LoadDiscAsync(path);
    }

    /// <summary>Where the last opened disc came from, as a place the file pickers start in:
    /// the next disc is usually from the same place, and pickers open at their own default
    /// rather than where the last one was opened from.</summary>
    private async Task<IStorageFolder?> LastSourceFolderAsync()
    {
        var folder = SettingsService.Current.LastSourceFolder;
        if (MainWindow is null || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        try { return await MainWindow.StorageProvider.TryGetFolderFromPathAsync(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static void RememberSourceFolder(string path)
    {
        var folder = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A picked VIDEO_TS folder is treated as the disc itself, so the remembered place is the
        // folder that holds the disc, not the disc's own folder.
        if (Directory.Exists(folder) && Path.GetFileName(folder).Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            folder = Path.GetDirectoryName(folder) ?? folder;
        var parent = Path.GetDirectoryName(folder);
        // Saving is skipped when nothing changed, to avoid writing the settings on every open.
        if (string.IsNullOrEmpty(parent) || parent == SettingsService.Current.LastSourceFolder) return;
        SettingsService.Current.LastSourceFolder = parent;
        SettingsService.Save();
    }

    /// <summary>
    /// Open a disc: read its menus and titles, read the titles no menu shows, then play
    /// the disc with the player ready to follow your selections.
    /// </summary>
    public async Task LoadDiscAsync(string path)
    {
        // Opening another disc while ripping is refused, because leaving the current disc could
        // dispose a group whose files are being read.
        if (IsRipping)
        {
            Status = "Wait for the current rip to finish before opening another disc.";
            return;
        }
        RememberSourceFolder(path);

        // Cancelling the previous token lets any Open still copying or reading the disc give up
        // instead of overwriting this one.
        _discCts?.Cancel();
        _discCts = new CancellationTokenSource();
        var ct = _discCts.Token;

        // Stop the player before letting go of the current disc.
        await StopPlayerAsync();
        _sync.Detach();
        _tracker = null;
        _ocrPending.Clear();

        LeaveCurrentDisc();
        Titles.Clear();
        VisibleTitles.Clear();
        Overlay.Clear();
        OverlayChanged?.Invoke();
        HasDisc = false; OcrStatus = "";
        WindowTitle = "DVD Tamer - " + Path.GetFileName(path.TrimEnd('\\', '/'));
        Status = "Reading the disc's menus and titles...";

        try
        {
            // A disc already in the queue comes back as itself: its titles keep their marks and
            // its (possibly user-corrected) plan.
            var group = QueueGroups.FirstOrDefault(g => (DriveIdentity.Key(g.SourcePath) is { } groupKey && groupKey == DriveIdentity.Key(path))
                || SamePath(g.SourcePath, path));
            var isNew = group is null;
            DiscMap map;
            if (group is null)
            {
                var workPath = await LocalCopyAsync(path, ct);
                // A newer Open may have cancelled this one while the copy ran; returning here
                // leaves _current empty for that newer call to fill.
                if (ct.IsCancellationRequested) return;
                var (disc, discMap) = await Task.Run(() =>
                {
                    var disc = new DvdDisc(workPath);
                    return (disc, DiscMapBuilder.Build(disc));
                }, ct);
                // The disc was opened before cancellation was seen, so it is disposed here;
                // nothing else holds it yet.
                if (ct.IsCancellationRequested)
                {
                    disc.Dispose();
                    return;
                }
                group = new DiscGroupViewModel(path, workPath, disc, discMap, DiscPlanner.Create(discMap),
                    DefaultOutputRoot, SettingsService.Current.LastOutputDirect);
                // Wire the handlers before the scout, naming or lookups start.
                group.NamingChanged += NamingChanged;
                group.Items.CollectionChanged += OnItemsChanged;
                QueueGroups.Add(group);
            }
            // The group becomes current only after a successful read; a failure above leaves no
            // disc current, since the previous one was already let go.
            _current = group;
            group.IsCurrent = true;
            map = group.Map;
            _tracker = new MenuTracker(map);
            _tracker.Changed += () => Dispatcher.UIThread.Post(OnTrackerChanged);
            LoadIdentityFields();

            // Every title on the disc gets a row, whether or not a menu shows it.
            foreach (var title in map.Titles)
            {
                var row = new TitleRowViewModel(title, group.Planner.ReachOf(title.Ttn));
                (row.Label, row.Unsure) = group.Planner.TitleListName(title.Ttn);
                Titles.Add(row);
            }
            RefreshQueuedMarks();
            RefreshVisibleTitles();
            HasDisc = true;
            CurrentDestinationChanged();

            // Only titles that no visible menu reaches and that are neither junk nor duplicates
            // are counted as hidden.
            var hidden = map.Titles.Count(t => t.Reach is not Reachability.Lives && t.JunkReason is null && t.DuplicateOf is null);
            Status = $"{map.Menus.Count} menus, {map.Titles.Count} titles"
                   + (hidden > 0 ? $" ({hidden} not on the visible menus)" : "")
                   + (map.StartMenu is null ? ". This disc has no menu: queue titles from the list." : ". Click a menu item to queue it.");

            // Menu sync needs the VLC player, which may not exist yet if the engine is still
            // starting; the disc then opens without following menu choices.
            if (MediaPlayer is not null) _sync.Attach(MediaPlayer, _tracker);
            PlayDisc();

            // A disc that comes back from the queue keeps its scout, lookups and destination, so
            // these run only for a disc opened for the first time.
            if (isNew)
            {
                StartScout(group);
                ShowTip("first-disc", "DVD Tamer is reading this disc's menus in the background. "
                    + "Names fill in as it goes, usually before you even click.");
                QueueMetadataRefresh(group);
                // Asked after the player starts, so the disc is already playing while the
                // destination is chosen.
                await AskDestinationAsync(group);
            }
        }
        catch (OperationCanceledException) { /* superseded by a newer Open */ }
        catch (Exception ex) when (ex is DvdFormatException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Status = "Could not read this disc: " + ex.Message;
        }
    }

    // ---- copying the disc to this computer -----------------------------------------------------

    /// <summary>Copy the disc to this computer first when it is on a network path and working
    /// locally is switched on. Any failure falls back to reading the share, noted in the rip log
    /// and a toast.</summary>
    private async Task<string> LocalCopyAsync(string path, CancellationToken ct)
    {
        if (!SettingsService.Current.WorkLocally || !LocalWork.IsNetworkPath(path)) return path;

        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        CopyFraction = 0;
        CopyDetail = "Starting...";
        CopyText = $"Copying {name} to this computer";
        try
        {
            var size = await Task.Run(() => LocalWork.SizeOf(path), ct);
            var gigabytes = size / 1024.0 / 1024 / 1024;
            var copyStarted = DateTime.UtcNow;
            var lastShown = DateTime.MinValue;
            // The progress callback is not guarded by a lock; lastShown and the bound properties
            // are written from whatever context the Progress instance posts to, which is the
            // thread that created it (the caller's context here).
            var progress = new Progress<double>(f =>
                {
                    // Progress can arrive many times a second; the screen is updated at most twice
                    // a second. Completion always gets through so the bar can finish at 100%.
                    if (f < 1 && (DateTime.UtcNow - lastShown).TotalMilliseconds < 500) return;
                    lastShown = DateTime.UtcNow;
                    CopyFraction = f;
                    var elapsed = DateTime.UtcNow - copyStarted;
                    TimeSpan? remaining = f > 0.02 && elapsed.TotalSeconds > 5
                        ? TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - f) / f) : null;
                    var left = remaining is { } r
                        ? "  ·  about " + (r.TotalMinutes >= 1
                            ? $"{Math.Ceiling(r.TotalMinutes):0} min"
                            : $"{Math.Max(5, Math.Ceiling(r.TotalSeconds / 5) * 5):0} s") + " left"
                        : "";
                    CopyDetail = $"{f:P0}  ·  {gigabytes * f:0.0} of {gigabytes:0.0} GB" + left;
                    Status = $"{CopyText}: {f:P0}";
                });
            var copiedPath = await Task.Run(() => LocalWork.CopyDiscAsync(path, progress, ct), ct);
            // A null result means there was no room for the copy, not a failure; the disc is then
            // read from the network path as it is.
            if (copiedPath is null)
            {
                var gb = LocalWork.SizeOf(path) / 1024.0 / 1024 / 1024;
                RipLog.Write($"local copy: no room for {path} ({gb:0.0} GB) in {LocalWork.Root}; reading it from the share");
                ShowToast($"Not enough local space to copy this disc ({gb:0.0} GB): reading it from the share");
                return path;
            }
            RipLog.Write($"local copy: {path} -> {copiedPath}");
            Status = "Reading the disc's menus and titles...";
            return copiedPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RipLog.Write($"local copy: {path} failed: {ex.Message}; reading it from the share");
            ShowToast("Couldn't copy the disc (" + ex.Message + "): reading it from the share");
            return path;
        }
        finally
        {
            CopyText = null;
        }
    }

    public bool ShowDropHint => !HasDisc && CopyText is null;

    public bool IsCopying => CopyText is not null;

    /// <summary>Stop the player off the UI thread, waiting at most the given time (ten seconds by
    /// default) before carrying on.</summary>
    private async Task StopPlayerAsync(TimeSpan? wait = null)
    {
        var player = MediaPlayer;
        if (player is null) return;
        // The stop runs on the thread pool because it can block; once the wait runs out the method
        // returns while the stop task keeps going, so callers must not assume the player has
        // actually stopped.
        var stop = Task.Run(() => player.Stop());
        if (await Task.WhenAny(stop, Task.Delay(wait ?? TimeSpan.FromSeconds(10))) != stop)
            RipLog.Write("player stop is taking long; carrying on");
    }

    private void PlayDisc()
    {
        if (MediaPlayer is null || LibVLC is null || _sourcePath is not { } source) return;
        using var media = new Media(LibVLC, HeadlessPlayer.DvdMrl(source), FromType.FromLocation);
        MediaPlayer.Play(media);
        _tracker?.Reset();
    }

    private static bool SamePath(string first, string second) =>
        string.Equals(Path.GetFullPath(first).TrimEnd('\\', '/'), Path.GetFullPath(second).TrimEnd('\\', '/'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Stop showing the current disc. A disc with nothing queued leaves the queue; a
    /// finished one gives up its local copy.</summary>
    private void LeaveCurrentDisc()
    {
        var group = _current;
        if (group is null) return;
        group.IsCurrent = false;
        _current = null;
        // A disc with nothing queued is dropped and disposed; one still in the queue stays, and it
        // gives up its local copy only once all its items are done.
        if (!group.HasItems)
        {
            QueueGroups.Remove(group);
            group.Dispose();
        }
        else if (group.AllDone)
        {
            group.ReleaseLocalCopy();
        }
        CurrentDestinationChanged();
    }

    private static string DefaultOutputRoot =>
        SettingsService.Current.LastOutputRoot is { Length: > 0 } last ? last : SettingsService.Current.OutputRoot;

    private void RememberDestination(DestinationChoice choice)
    {
        var settings = SettingsService.Current;
        var foldersChanged = choice.MoviesFolder != settings.MoviesFolderName || choice.TvFolder != settings.TvFolderName;
        // Returns early when nothing differs, so opening a disc with the same choice does not
        // write the settings.
        if (!foldersChanged && choice.Folder == settings.LastOutputRoot && choice.FilesDirectly == settings.LastOutputDirect) return;
        settings.LastOutputRoot = choice.Folder;
        settings.LastOutputDirect = choice.FilesDirectly;
        settings.MoviesFolderName = choice.MoviesFolder;
        settings.TvFolderName = choice.TvFolder;
        SettingsService.Save();
        // Queued names include the movies and TV folder names, so changing either renames every
        // queued item.
        if (foldersChanged)
            foreach (var g in QueueGroups) g.RecomputeNames();
    }

    private async Task AskDestinationAsync(DiscGroupViewModel group)
    {
        if (MainWindow is null) return;
        var othersQueued = QueueGroups.Any(g => g != group && g.HasItems);
        var choice = await DestinationDialog.AskAsync(MainWindow, group.DisplayName, group.OutputRoot, group.FilesDirectly, othersQueued);
        if (choice is null) return;
        group.OutputRoot = choice.Folder;
        group.FilesDirectly = choice.FilesDirectly;
        RememberDestination(choice);
        if (group == _current) CurrentDestinationChanged();
    }

    [RelayCommand]
    private async Task ChangeDestinationAsync(DiscGroupViewModel? group)
    {
        group ??= _current;
        if (group is null || IsRipping) return;
        await AskDestinationAsync(group);
    }

    [RelayCommand]
    private void RemoveDisc(DiscGroupViewModel? group)
    {
        if (group is null || IsRipping) return;
        group.Items.Clear();
        if (group == _current)
        {
            RefreshQueuedMarks();
            RebuildOverlay();
            return;
        }
        QueueGroups.Remove(group);
        group.Dispose();
    }

    private void RefreshVisibleTitles()
    {
        VisibleTitles.Clear();
        foreach (var row in Titles.Where(t => ShowJunkTitles || !t.IsJunk)) VisibleTitles.Add(row);
    }

    private void LoadIdentityFields()
    {
        if (_planner is null) return;
        // The flag suppresses the property-change handlers while fields are filled from the
        // planner, so loading does not count as a user edit.
        _loadingIdentity = true;
        var identity = _planner.Identity;
        IsTvShow = identity.Kind == DiscKind.TvShow;
        ShowTitle = identity.Title;
        Year = identity.Year?.ToString() ?? "";
        Season = identity.Season?.ToString() ?? "";
        FirstEpisode = identity.FirstEpisode.ToString();
        IdentitySource = string.IsNullOrWhiteSpace(identity.Source) ? "" : "from " + identity.Source;
        _loadingIdentity = false;
        OnPropertyChanged(nameof(MatchLinkText));
    }

    public string MatchLinkText
    {
        get
        {
            var planner = _planner;
            if (planner is null) return "";
            // An explicit choice of no match takes precedence over any match or candidates found.
            if (planner.MatchChosen && planner.ChosenMatch is null) return "In no catalogue (your choice). Change...";
            if (planner.Match is not null) return "Wrong movie or show? Choose the match...";
            if (planner.Candidates.Count > 0) return $"Not sure which it is: choose from {planner.Candidates.Count} possible matches...";
            return "Search the catalogues for this disc...";
        }
    }
}
