using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Sync;
using DVDTamer.Playback;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// The main window's view model: disc groups, title list, queue, output choice, menu reading
/// and menu export.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Queues the titles the group's menus lead to that aren't queued yet and returns how many
    /// were added. Nothing is read again while the queue is unchanged since the last check.
    /// </summary>
    private async Task<int> FillMenuGapsAsync(DiscGroupViewModel g)
    {
        if (g.MenusCheckedFor == g.QueueSignature())
        {
            return 0;
        }

        IReadOnlyList<DvdTitleInfo> needed = await TitlesMenusNeedAsync(g);
        // The read runs off the UI thread, so the group may have been removed from the queue
        // meanwhile; adding to it then would bring back a group no longer shown.
        if (!QueueGroups.Contains(g))
        {
            return 0;
        }

        int before = g.Items.Count;
        // Quiet, so a background fill doesn't show a toast per group; the caller reports the
        // total.
        AddToQueue(needed.Select(t => g.Planner.ProposeForTitle(t, "Disc menu")), quiet: true, group: g);
        // The signature is taken after the additions, so the next check skips the read until the
        // queue changes again.
        g.MenusCheckedFor = g.QueueSignature();
        return g.Items.Count - before;
    }

    /// <summary>
    /// The titles the group's menus lead to that the given jobs (or the group's queue) don't
    /// cover. Reads the disc's menus off the UI thread and shows the spinner meanwhile.
    /// </summary>
    private async Task<IReadOnlyList<DvdTitleInfo>> TitlesMenusNeedAsync(DiscGroupViewModel g, IReadOnlyList<RipJob> jobs = null)
    {
        IReadOnlyList<RipJob> queued = jobs ?? g.Items.Select(q => q.Job).ToList();
        // A counter rather than a flag, so overlapping reads keep the spinner until the last one
        // finishes.
        _busy++;
        BusyText = "Working out which titles " + g.DisplayName + "'s menus lead to (reads the disc's menus, can take a minute)";
        try
        {
            return await Task.Run(() => MenuExporter.TitlesMenusNeed(g.Map, g.Planner, queued));
        }
        finally
        {
            // Only the last read to finish clears the text; an earlier one would hide the spinner
            // while another is still working.
            if (--_busy == 0)
            {
                BusyText = null;
            }
        }
    }

    /// <summary>
    /// Adds the jobs to the group's queue (the group on screen by default), skipping any whose
    /// content is queued already, and says what happened unless asked to stay quiet.
    /// </summary>
    private void AddToQueue(IEnumerable<RipJob> jobs, bool quiet = false, DiscGroupViewModel group = null)
    {
        DiscGroupViewModel g = group ?? _current;
        if (g is null)
        {
            return;
        }

        int added = 0;
        int already = 0;
        foreach (RipJob j in jobs)
        {
            // Skips jobs whose content is already queued, even under another job object, so a
            // title is never queued twice.
            if (g.Items.Any(q => q.Job.SameContentAs(j)))
            {
                already++;
            }
            else
            {
                g.Items.Add(new QueueItemViewModel(j, g.RecomputeNames, () => g.Planner.SeasonEpisodes));
                added++;
            }
        }

        // Names are recomputed once after the loop, not per added item.
        g.RecomputeNames();
        RefreshQueuedMarks();
        if (!quiet)
        {
            // Only used when exactly one item was added; the new item is then the last one, since
            // additions are appended.
            RipJob last = g.Items.LastOrDefault()?.Job;
            string text = added == 0
                ? "Already in the queue"
                : added == 1 && last != null
                    ? "Queued: " + Path.GetFileNameWithoutExtension(last.RelativePath)
                    : $"Queued {added} items" + (already > 0 ? $" ({already} were already queued)" : "");
            Status = text;
            ShowToast(text);
        }

        RebuildOverlay();
    }

    // Marks the rows of the title list whose title sits in the queue on screen.
    private void RefreshQueuedMarks()
    {
        foreach (TitleRowViewModel row in Titles)
        {
            // Compares against the queue on screen only, so a title queued in another disc group
            // isn't marked here.
            row.IsQueued = CurrentItems.Any(q => q.Job.DvdTitle == row.Ttn);
        }
    }

    [RelayCommand]
    private void RemoveQueueItem(QueueItemViewModel item)
    {
        // The queue is locked while ripping so running jobs keep their items.
        if (item is null || IsRipping)
        {
            return;
        }

        DiscGroupViewModel group = QueueGroups.FirstOrDefault(g => g.Items.Contains(item));
        if (group is null)
        {
            return;
        }

        group.Items.Remove(item);
        group.RecomputeNames();
        // The group on screen stays even when empty, so its title list still has a queue to add
        // to; other empty groups are removed and disposed.
        if (!group.HasItems && group != _current)
        {
            QueueGroups.Remove(group);
            group.Dispose();
        }

        RefreshQueuedMarks();
        RebuildOverlay();
    }

    [RelayCommand]
    private void ClearQueue()
    {
        if (IsRipping)
        {
            return;
        }

        // Iterates over a copy because groups are removed from the collection inside the loop.
        foreach (DiscGroupViewModel group in QueueGroups.ToList())
        {
            group.Items.Clear();
            if (group != _current)
            {
                QueueGroups.Remove(group);
                group.Dispose();
            }
        }

        RefreshQueuedMarks();
        RebuildOverlay();
    }

    private void RecomputeNames()
    {
        _current?.RecomputeNames();
    }

    [RelayCommand]
    private async Task ReadMenuTextAsync()
    {
        MenuNode menu = _tracker?.Menu;
        if (menu != null)
        {
            await ReadMenuTextAsync(null, menu, true);
        }
        else
        {
            Status = "No menu is showing.";
        }
    }

    /// <summary>
    /// Waits for the menu to be drawn before reading its text: checks every 1.5 seconds, up to
    /// 20 times, for a frame that isn't black. Gives up when the disc or the tracker changes,
    /// or the player has left this menu.
    /// </summary>
    private async Task OcrMenuAfterDelayAsync(MenuNode menu)
    {
        // The disc group and tracker are captured before waiting, so a change during a delay is
        // detected.
        DiscGroupViewModel group = _current;
        MenuTracker tracker = _tracker;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(1500);
            // When the disc or tracker has changed, the pending entry is left alone; it belongs to
            // state that has been replaced.
            if (_current != group || _tracker != tracker)
            {
                return;
            }

            // The player left this menu or lost track of it, so the pending read for this layout
            // is dropped and can be scheduled again.
            if (_tracker?.Menu?.LayoutKey != menu.LayoutKey || _tracker.Status == TrackStatus.Unknown)
            {
                _ocrPending.Remove(menu.LayoutKey);
                return;
            }

            LibVLCSharp.Shared.MediaPlayer player = MediaPlayer;
            // Title 0 means the player is in a menu rather than a title.
            if (player != null && player.Title == 0)
            {
                RawFrame frame = CaptureFrame();
                // A mean luma of 12 or less is treated as a black frame, the menu not drawn yet.
                if (frame != null && frame.MeanLuma() > 12d)
                {
                    await ReadMenuTextAsync(group, menu, false);
                    return;
                }
            }
        }

        // After 20 tries, 30 seconds at most, the read gives up and the layout can be scheduled
        // again.
        _ocrPending.Remove(menu.LayoutKey);
    }

    // Appends a line to the disc's own screen log under the local app data folder.
    private static void LogScreenRead(DiscGroupViewModel group, string line)
    {
        // Logging failures are swallowed so a read-only or locked log never interrupts menu
        // reading.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DVDTamer", "logs");
            Directory.CreateDirectory(dir);
            string source = group.SourcePath;
            // Named after the source's parent folder and file name, for example a source at
            // Discs/Show/VIDEO_TS.IFO gives "Show-VIDEO_TS"; "disc" is passed as the fallback
            // name.
            string name = TextTools.SafeFileName(Path.GetFileName(Path.GetDirectoryName(source) ?? "") + "-" + Path.GetFileNameWithoutExtension(source), "disc");
            File.AppendAllText(Path.Combine(dir, "screen-" + name + ".log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The Rip button's label: "Rip + encode" when the chosen output is encoded after ripping,
    /// "Rip to MKV" for plain MKV.
    /// </summary>
    public string RipButtonText =>
        SelectedOutput?.Key == null || SelectedOutput.Key == OutputFormats.Mkv ? "Rip to MKV" : "Rip + encode";

    /// <summary>
    /// Loads the formats the Output list offers: the built-in ones, then any HandBrake
    /// presets the user has imported. Called again whenever an import adds some.
    /// </summary>
    private void LoadOutputChoices()
    {
        // Swapping the list's contents resets the selection to the first item and fires
        // change events. _loadingOutputs stops that from being saved as a choice or checked.
        _loadingOutputs = true;
        OutputChoices.Clear();
        OutputChoices.Add(new OutputChoice(OutputFormats.Mkv, "MKV (lossless)"));
        OutputChoices.Add(new OutputChoice(OutputFormats.BuiltInMp4, "MP4 (built-in)"));
        foreach (HandBrakePreset p in HandBrakePresets.LoadImported())
        {
            OutputChoices.Add(new OutputChoice(OutputFormats.ForPreset(p.Name),
                p.IsUser ? "HandBrake: " + p.Name : "HandBrake: " + p.Folder + " / " + p.Name));
        }
        string saved = SettingsService.Current.OutputFormat;
        // Falls back to the first choice, plain MKV, when the saved format is gone, such as a
        // preset no longer imported.
        SelectedOutput = OutputChoices.FirstOrDefault(c => c.Key == saved) ?? OutputChoices[0];
        _loadingOutputs = false;
    }

    /// <summary>
    /// Makes the Output choice take effect: checks the tool it needs before ripping starts
    /// (and offers to install it, on Linux), and remembers it for next time. Cancelling the
    /// install puts the list back on what it was.
    /// </summary>
    private async Task ChooseOutputAsync(OutputChoice previous, OutputChoice chosen)
    {
        if (!await CheckEncoderAsync(chosen.Key))
        {
            // The encoder check awaits a dialog, so the selection may have moved on; reverting
            // then would override the user's newer pick.
            if (SelectedOutput == chosen) // the user hasn't picked something else meanwhile
            {
                // Set around the revert so the change handler doesn't treat it as a new choice and
                // check it again.
                _loadingOutputs = true;
                SelectedOutput = previous ?? OutputChoices.FirstOrDefault();
                _loadingOutputs = false;
            }
            return;
        }

        // Saved only after the encoder check passes, so a format whose tool is missing is never
        // remembered.
        SettingsService.Current.OutputFormat = chosen.Key;
        SettingsService.Save();
    }

    /// <summary>
    /// The dialog for a missing tool: an install offer for HandBrakeCLI on Linux; the tool's
    /// own message everywhere else.
    /// </summary>
    private static Task<bool> AskForToolAsync(Window owner, ToolMissingException ex)
    {
        if (OperatingSystem.IsLinux() && ex.Tool == "HandBrakeCLI")
        {
            return Dialogs.LinuxInstallDialog.RequireHandBrakeAsync(owner);
        }

        return Dialogs.ToolMissingDialog.ShowAsync(owner, ex.Tool, ex.Message);
    }

    // Tries to create the format's encoder: a missing tool gets its dialog, a broken setting a message.
    private async Task<bool> CheckEncoderAsync(string format)
    {
        try
        {
            OutputFormats.CreateEncoder(format);
            return true;
        }
        catch (ToolMissingException e)
        {
            // Without a main window there is nowhere to show the dialog, so the format counts as
            // unusable.
            return MainWindow != null && await AskForToolAsync(MainWindow, e);
        }
        catch (InvalidDataException e)
        {
            if (MainWindow != null)
            {
                await Dialogs.MessageDialog.ShowAsync(MainWindow, "Output", e.Message);
            }

            return false;
        }
    }

    [RelayCommand]
    private async Task ImportHandBrakePresetsAsync()
    {
        if (MainWindow == null)
        {
            return;
        }

        string file = HandBrakePresets.FindAppPresetFile();
        if (file == null)
        {
            IReadOnlyList<IStorageFile> picked = await MainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "HandBrake preset file (.json)",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("HandBrake presets") { Patterns = new[] { "*.json" } } },
            });
            // A cancelled picker or a file with no local path ends the import quietly.
            if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path)
            {
                return;
            }

            file = path;
        }

        ImportPresets(file);
    }

    private void ImportPresets(string file)
    {
        try
        {
            IReadOnlyList<HandBrakePreset> all = HandBrakePresets.Import(file);
            // Reloaded so the new presets show in the Output list right away.
            LoadOutputChoices();
            Status = $"Imported {all.Count} HandBrake presets ({all.Count(p => p.IsUser)} of your own). " +
                     "Pick one next to the Rip button.";
        }
        // Stays on the built-in formats: a preset list that won't read shouldn't take the
        // app down, and the status line says why.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            Status = "Couldn't import HandBrake presets: " + e.Message;
        }
    }

    /// <summary>
    /// Offers once to import the presets from HandBrake's own preset file. Asks nothing without
    /// a main window, when presets were imported already, when the user declined before, or
    /// when no such file is found. "Not now" is remembered; the Tools menu is the way back.
    /// </summary>
    private async Task OfferHandBrakeImportAsync()
    {
        AppSettings s = SettingsService.Current;
        if (MainWindow is null || HandBrakePresets.HasImported || s.HandBrakeImportDeclined)
        {
            return;
        }

        string file = HandBrakePresets.FindAppPresetFile();
        if (file is null)
        {
            return;
        }

        bool yes = await Dialogs.MessageDialog.ConfirmAsync(MainWindow, "Import HandBrake presets?",
            "DVD Tamer can encode each file with one of your HandBrake presets right after ripping, " +
            "so there's no separate HandBrake step." +
            $"{Environment.NewLine}{Environment.NewLine}Import the presets from{Environment.NewLine}{file}?" +
            Environment.NewLine + Environment.NewLine + "You can import them again later from the Tools menu.",
            "Import");
        if (yes)
        {
            ImportPresets(file);
        }
        else
        {
            // Only a refusal is remembered; when no preset file is found, the offer is made again
            // next time.
            s.HandBrakeImportDeclined = true;
            SettingsService.Save();
        }
    }

    /// <summary>
    /// For every group with queued items that isn't released, queues the titles its menus
    /// lead to that aren't queued yet. Returns whether anything was added.
    /// </summary>
    private async Task<bool> QueueRestForMenusAsync()
    {
        int added = 0;
        // A copy of the groups is taken because filling awaits and the collection can change
        // meanwhile.
        foreach (DiscGroupViewModel g in QueueGroups.Where(g => g.HasItems && !g.Released).ToList())
        {
            added += await FillMenuGapsAsync(g);
        }

        if (added == 0)
        {
            return false;
        }

        Status = $"Queued {added} more title{(added == 1 ? "" : "s")} the disc's menus lead to.";
        return true;
    }

    /// <summary>
    /// The first notice from TrackCheck.PresetDrops for a title set that a queued film or
    /// episode plays from, or null when the preset drops nothing.
    /// </summary>
    private static string PresetDropsDiscTracks(HandBrakePreset preset, IEnumerable<(DiscGroupViewModel Group, List<RipJob> Work)> work)
    {
        foreach ((DiscGroupViewModel group, List<RipJob> jobsOfGroup) in work)
        {
            // Only films and episodes are checked, and each title set once; titles missing from
            // the map are skipped.
            foreach (int vtsn in jobsOfGroup
                .Where(j => j.Role is ContentRole.Movie or ContentRole.Episode)
                .Select(j => group.Map.GetTitle(j.DvdTitle)?.Vtsn)
                .OfType<int>().Distinct())
            {
                if (group.Disc.TitleSets.TryGetValue(vtsn, out VtsInfo vts) && TrackCheck.PresetDrops(vts, preset) is { } drop)
                {
                    return drop;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the disc menu for a group once at least one of its jobs is done, and logs the
    /// warnings and the outcome. A failure is logged and kept as an unwritten result.
    /// </summary>
    private async Task ExportMenuAsync(DiscGroupViewModel group, string root, MenuExportLevel level, bool keepsDiscTracks, bool several, CancellationToken ct, IReadOnlyList<RipJob> angles = null)
    {
        var jobs = group.Items.Select(q => q.Job).Concat(angles ?? Array.Empty<RipJob>()).ToList();
        // No menu is written for a group with nothing ripped, as its buttons would lead nowhere.
        if (!jobs.Any(j => j.Status == RipJobStatus.Done))
        {
            return;
        }

        // With several groups, each progress message is prefixed with the group's name so the
        // status line shows which disc it is.
        Progress<string> progress = new((string m) => Status = (several ? group.DisplayName + ": " : "") + m);
        try
        {
            MenuExportResult result = await Task.Run(() => MenuExporter.ExportAsync(
                group.Disc, group.Map, group.Planner, jobs, root, level, keepsDiscTracks, progress, ct, true), ct);
            foreach (string w in result.Warnings)
            {
                RipLog.Write("  menu: " + w);
            }

            RipLog.Write(result.Written ? $"  menu ({result.Level}): {result.BundlePath}, {result.Menus} menus" : "  menu: not written");
            _menuResults.Add(result);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            RipLog.Write("  menu: failed: " + e.Message);
            // Kept as a result with no path and zero menus, so the failure shows in the final
            // summary next to the written menus.
            _menuResults.Add(new MenuExportResult(null, level, 0, 0, new[] { e.Message }));
        }
    }

    // The queue summary line for a disc's menu export, warning about buttons whose titles aren't queued.
    private static string MenuSummary(DiscGroupViewModel group, MenuExportLevel level)
    {
        if (level == MenuExportLevel.Off)
        {
            return "";
        }

        string text = $"   + disc menu ({level})";
        // Unripped buttons are only counted for Still or above.
        if (level >= MenuExportLevel.Still)
        {
            List<RipJob> jobs = group.Items.Select(q => q.Job).ToList();
            int unripped = MenuExporter.CountUnrippedButtons(group.Map, group.Planner, jobs);
            if (unripped > 0)
            {
                text += $": {unripped} menu button{(unripped == 1 ? " leads" : "s lead")} to titles not in the queue and will do nothing";
            }

        }
        return text + Environment.NewLine;
    }
}
