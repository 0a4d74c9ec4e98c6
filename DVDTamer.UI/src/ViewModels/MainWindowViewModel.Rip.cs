using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.UI.Dialogs;
using OpenVideoMenu.Dvd.Machine;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Make the disc's own menus for the files already ripped from it.
    /// </summary>
    /// <remarks>
    /// Asks for the folder you ripped to, finds each of the disc's files there by the name the
    /// ripper would give it, and exports the menu over the files that were found.
    /// </remarks>
    [RelayCommand]
    private async Task MakeMenusFromRipAsync()
    {
        if (MainWindow is null)
        {
            return;
        }

        var group = _current;
        if (group is null)
        {
            await MessageDialog.ShowAsync(MainWindow, "Make disc menu",
                "Open the disc first: the menu is made from the disc's own menus, for the files you " +
                "already ripped from it.");
            return;
        }

        // While naming is still running, the planned names could differ from the names the files
        // were ripped under.
        if (IsNaming)
        {
            await MessageDialog.ShowAsync(MainWindow, "Make disc menu",
                "The disc's menus are still being read. Try again when naming has finished, so the " +
                "files are found by their names.");
            return;
        }

        // Nothing is shown here, since a rip is already running and using the same state.
        if (IsRipping)
        {
            return;
        }

        // Ask where the files are, starting from where they were ripped to last time.
        var start = group.OutputRoot ?? SettingsService.Current.LastOutputRoot;
        // A null start folder just means the picker opens at its default folder.
        IStorageFolder? startFolder = null;
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
        {
            try
            {
                startFolder = await MainWindow.StorageProvider.TryGetFolderFromPathAsync(start);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // The picker opens at its default folder instead.
            }
        }

        var picked = await MainWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Where are " + group.DisplayName + "'s files? (the library folder, or the movie's or " +
                    "show's folder)",
            AllowMultiple = false,
            SuggestedStartLocation = startFolder,
        });
        // An empty pick (cancelled) or a folder with no local path ends the command quietly.
        var root = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (root is null)
        {
            return;
        }

        // The export level never changes here; result.Level is what gets reported, because that's
        // the level that was written.
        var level = MenuExportLevel.Full;
        try
        {
            // IsRipping is set for the whole export, so the command's own IsRipping check stops a
            // second run from starting alongside it; finally clears it on every way out.
            IsRipping = true;
            Status = "Looking for the ripped files...";

            // The disc's files are the files the ripper plans, named under the library's scheme.
            var jobs = new List<RipJob>();
            var feature = group.Planner.MainFeature;
            if (feature is not null)
            {
                jobs.Add(group.Planner.ProposeForTitle(feature, "Main feature"));
            }

            jobs.AddRange(group.Planner.ProposeAllEpisodes());
            jobs.AddRange(group.Planner.ProposeAllExtras(includeUnreferenced: true));

            // The list is copied first so the menu check sees the planned files, not the disc-menu
            // titles this loop is adding.
            foreach (var title in await TitlesMenusNeedAsync(group, jobs.ToList()))
            {
                jobs.Add(group.Planner.ProposeForTitle(title, "Disc menu"));
            }

            var naming = SettingsService.Current.LibraryNaming();
            // Names must be set before the files are looked up, since each file is found by the
            // path the ripper would have given it.
            group.Planner.ApplyNames(jobs, naming);
            // Flattening runs after naming and changes each job's path, so the lookup searches for
            // files placed directly in the chosen folder.
            if (group.FilesDirectly)
            {
                PlexPathBuilder.Flatten(jobs, group.Planner.Identity.Kind, naming.Scheme);
            }

            // Find the files off the UI thread, probing each one's duration when ffmpeg is there.
            var ffmpeg = EncoderLocator.FindFfmpeg();
            // The duration probe returns null when ffmpeg isn't found, so files are still matched,
            // just without their durations.
            var notes = await Task.Run(() => ExistingRip.AttachAsync(
                jobs, root,
                (file, ct) => ffmpeg is null
                    ? Task.FromResult<TimeSpan?>(null)
                    : ExistingRip.DurationAsync(ffmpeg, file, ct)));
            // Jobs whose files turned up carry an OutputFile after AttachAsync; only those go into
            // the menu.
            var found = jobs.Where(j => j.OutputFile is not null).ToList();
            if (found.Count == 0)
            {
                await MessageDialog.ShowAsync(MainWindow, "Make disc menu",
                    $"None of this disc's files are in {root}." + Environment.NewLine + Environment.NewLine +
                    "Pick the folder you ripped to (the library folder, or the movie's or show's own folder).");
                return;
            }

            var lossless = found.All(j =>
                Path.GetExtension(j.OutputFile!).Equals(".mkv", StringComparison.OrdinalIgnoreCase));
            var progress = new Progress<string>(m => Status = m);
            // Every found file must be .mkv for the export to be told its inputs are lossless; one
            // file with another extension turns that off for the whole menu.
            var result = await Task.Run(() => MenuExporter.ExportAsync(
                group.Disc, group.Map, group.Planner, found, root, level, lossless, progress, default, true));

            foreach (var warning in result.Warnings)
            {
                RipLog.Write("  menu: " + warning);
            }

            RipLog.Write(result.Written
                ? $"  menu ({result.Level}) from existing files: {result.BundlePath}"
                : "  menu from existing files: not written");

            var nl = Environment.NewLine;
            // The list of missing files stops at ten, with a count of the rest, so the dialog
            // stays short for discs with many titles.
            var notYet = jobs.Where(j => j.OutputFile is null).ToList();
            var text = (result.Written ? $"Written: {result.BundlePath}{nl}Level: {result.Level}, {result.Menus} menus."
                                       : "The menu wasn't written.") +
                       $"{nl}{nl}Found {found.Count} file{(found.Count == 1 ? "" : "s")}:{nl}" +
                       string.Join(nl, notes.Select(n => "   " + n)) +
                       (notYet.Count > 0
                           ? nl + nl + "Not found (their buttons will do nothing):" + nl +
                             string.Join(nl, notYet.Take(10).Select(j => $"   title {j.DvdTitle}: " +
                                 Path.GetFileName(j.RelativePath))) +
                             (notYet.Count > 10 ? $"{nl}   ... and {notYet.Count - 10} more" : "")
                           : "") +
                       (result.Warnings.Count > 0
                           ? nl + nl + string.Join(nl, result.Warnings.Select(w => "- " + w))
                           : "");

            Status = result.Written ? "Disc menu written: " + Path.GetFileName(result.BundlePath!) : "Disc menu not written.";
            await MessageDialog.ShowAsync(MainWindow, "Make disc menu", text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or InvalidDataException)
        {
            Status = "Disc menu: " + ex.Message;
            await MessageDialog.ShowAsync(MainWindow, "Make disc menu", ex.Message);
        }
        finally
        {
            IsRipping = false;
        }
    }

    /// <summary>
    /// Rip everything queued, disc by disc, into each disc's destination, then write each disc's
    /// menu beside its files. Names that are only guesses are shown for a check first.
    /// </summary>
    [RelayCommand]
    private async Task RipAsync()
    {
        if (!CanRip) return;
        var level = SelectedMenuLevel.Level;
        // A menu needs every title its buttons lead to, so those are queued before anything else.
        if (level >= MenuExportLevel.Still) await QueueRestForMenusAsync();

        var check = AllItems.Where(q => q.NeedsCheck && q.Job.Status != RipJobStatus.Done).ToList();
        if (check.Count > 0 && MainWindow is not null
            && !await NameCheckDialog.ShowAsync(MainWindow, check, CanPlayItem, PreviewItemAsync)) return;

        var format = SelectedOutput?.Key ?? OutputFormats.Mkv;
        if (!await CheckEncoderAsync(format)) return;
        var groups = QueueGroups.Where(g => g.Items.Any(q => q.Job.Status != RipJobStatus.Done)).ToList();
        if (format.StartsWith(OutputFormats.HandBrakePrefix, StringComparison.Ordinal)
            && HandBrakePresets.Find(format[OutputFormats.HandBrakePrefix.Length..]) is { } preset
            && PresetDropsDiscTracks(preset, groups.Select(g => (g, g.Items.Select(q => q.Job).ToList()))) is { } drop
            && MainWindow is not null)
        {
            var choice = await MessageDialog.ChooseAsync(MainWindow, "HandBrake preset", drop, "Keep every track", "Rip with the preset as it is");
            if (choice is null) return;
            if (choice == 0) HandBrakePresets.KeepAllTracks(preset.Name);
        }

        IsRipping = true;
        // What's queued is named by now, so the rest of the menu reading stops for the rip.
        foreach (var g in groups) g.ScoutCts?.Cancel();
        _ripCts = new CancellationTokenSource();
        var ct = _ripCts.Token;
        _menuResults.Clear();
        var naming = SettingsService.Current.LibraryNaming();
        var several = groups.Count > 1;
        var summary = "";
        try
        {
            foreach (var g in groups)
            {
                if (g.OutputRoot is not { Length: > 0 } root)
                {
                    summary += $"{g.DisplayName}: no destination set, nothing ripped{Environment.NewLine}";
                    continue;
                }
                var jobs = g.Items.Select(q => q.Job).ToList();
                // A job that failed or was stopped last time is tried again.
                foreach (var job in jobs.Where(j => j.Status != RipJobStatus.Done)) job.Status = RipJobStatus.Queued;
                g.Planner.ApplyNames(jobs, naming);
                if (g.FilesDirectly) PlexPathBuilder.Flatten(jobs, g.Planner.Identity.Kind, naming.Scheme);
                RipLog.Write($"rip {g.DisplayName} ({g.SourcePath}) to {root} as {format}");
                var stage = StagingFor(g, root);
                try
                {
                    await new RipQueueRunner(g.Disc, g.Map, format).RunAsync(jobs, stage ?? root, TempFolderFor(root),
                        job => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            g.Items.FirstOrDefault(q => q.Job == job)?.Refresh();
                            Status = (several ? g.DisplayName + ": " : "") + $"{job.Status} {Path.GetFileName(job.RelativePath)} {job.Progress:P0}";
                        }), ct);
                }
                finally
                {
                    // What finished before a cancel still goes to the destination.
                    if (stage is not null) await CopyToDestinationAsync(g, stage, root, jobs, several);
                    foreach (var item in g.Items) item.Refresh();
                }
                if (level != MenuExportLevel.Off) await ExportMenuAsync(g, root, level, format == OutputFormats.Mkv, several, ct);
                summary += $"{g.DisplayName}: {jobs.Count(j => j.Status == RipJobStatus.Done)} of {jobs.Count} ripped to {root}"
                           + Environment.NewLine + MenuSummary(g, level);
            }
            foreach (var r in _menuResults)
                summary += (r.Written ? "Menu written: " + r.BundlePath : "Menu not written: " + string.Join("; ", r.Warnings)) + Environment.NewLine;
            Status = "Rip finished.";
        }
        catch (OperationCanceledException)
        {
            Status = "Rip cancelled: the queue is as it was.";
            summary = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DestinationException)
        {
            Status = "Rip stopped: " + ex.Message;
            summary += Status;
        }
        finally
        {
            IsRipping = false;
            _ripCts.Dispose();
            _ripCts = null;
        }
        RipLog.Write(summary.Length > 0 ? summary : Status);
        // A disc that isn't on screen and has everything ripped leaves the queue.
        foreach (var g in QueueGroups.Where(IsFinishedOtherGroup).ToList())
        {
            QueueGroups.Remove(g);
            g.Dispose();
        }
        if (summary.Length > 0 && MainWindow is not null) await MessageDialog.ShowAsync(MainWindow, "Rip finished", summary);
    }

    /// <summary>Plays a queued item's title for the name check, switching to its disc first.</summary>
    private async Task PreviewItemAsync(QueueItemViewModel item)
    {
        if (GroupOf(item) is not { } g) return;
        if (g != _current) await LoadDiscAsync(g.SourcePath);
        await PreviewTitleAsync(Titles.FirstOrDefault(t => t.Ttn == item.Job.DvdTitle));
    }

    /// <summary>
    /// Stop the rip in progress.
    /// </summary>
    [RelayCommand]
    private void CancelRip()
    {
        // Does nothing when no rip has made a token source.
        _ripCts?.Cancel();
    }

    /// <summary>
    /// The folder for temporary files: the one set in the settings, else a local folder when
    /// the output goes to a network path, else none.
    /// </summary>
    private static string? TempFolderFor(string outputRoot)
    {
        var configured = SettingsService.Current.TempRoot;
        // A temp folder set in the settings always wins, even for local output.
        if (!string.IsNullOrEmpty(configured))
        {
            return configured;
        }

        if (!LocalWork.IsNetworkPath(outputRoot))
        {
            return null;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DVDTamer", "temp");
    }

    /// <summary>
    /// A local staging folder to rip into when working locally for a network destination, or
    /// null when the rip writes to the destination directly.
    /// </summary>
    private static string? StagingFor(DiscGroupViewModel group, string root)
    {
        // Staging only happens when working locally is turned on and the destination is a network
        // path; otherwise the rip writes straight there.
        if (!SettingsService.Current.WorkLocally || !LocalWork.IsNetworkPath(root))
        {
            return null;
        }

        var size = LocalWork.SizeOf(group.SourcePath);
        // The check covers the whole source size, for example 7.5 GB for a disc of that size; when
        // it fails, the rip goes to the destination and a line is logged.
        if (!LocalWork.HasRoomFor(size))
        {
            RipLog.Write($"local copy: no room in {LocalWork.Root} for {group.DisplayName}'s files " +
                         $"({size / (1024.0 * 1024 * 1024):0.0} GB); writing to {root} directly");
            return null;
        }

        return LocalWork.NewStagingFolder();
    }

    /// <summary>
    /// Copy the staged files to their destination and point the jobs at the copies.
    /// </summary>
    private async Task CopyToDestinationAsync(DiscGroupViewModel group, string stage, string root,
        IReadOnlyList<RipJob> jobs, bool several)
    {
        var who = several ? group.DisplayName + ": " : "";
        var lastShown = DateTime.MinValue;
        var progress = new Progress<(string File, double Fraction)>(p =>
        {
            // Show progress at most twice a second, and always the end of a file.
            if (p.Fraction < 1 && (DateTime.UtcNow - lastShown).TotalMilliseconds < 500)
            {
                return;
            }

            lastShown = DateTime.UtcNow;
            Status = $"{who}copying to {root}: {p.File} {p.Fraction:P0}";
        });
        // Copying back has no cancel token, so stopping the rip doesn't leave a half-copied
        // destination.
        var copied = await Task.Run(() => LocalWork.CopyBackAsync(stage, root, progress, CancellationToken.None));

        foreach (var job in jobs)
        {
            var file = job.OutputFile;
            // The copied map is keyed by full staged path, so each job's path is made full before
            // lookup; jobs without a copy keep their staged path.
            if (file is not null && copied.TryGetValue(Path.GetFullPath(file), out var moved))
            {
                job.OutputFile = moved;
            }
        }

        RipLog.Write($"  copied {copied.Count} file{(copied.Count == 1 ? "" : "s")} from {stage} to {root}");
        // Items are refreshed after the copy because their files now sit at the destination.
        foreach (var item in group.Items)
        {
            item.Refresh();
        }
    }
}
