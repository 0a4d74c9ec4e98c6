using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Sync;
using DVDTamer.Playback;
using DVDTamer.UI.Dialogs;
using LibVLCSharp.Shared;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ChooseMatchAsync()
    {
        var g = _current;
        if (g is null || MainWindow is null || IsRipping) return;
        var planner = g.Planner;

        var candidates = planner.Candidates.ToList();
        var chosen = planner.Match;
        // Keeps the current match offered even when the latest search no longer lists it, so
        // reopening the dialog never loses it.
        if (chosen is not null && !candidates.Any(c => c.Hit.Provider == chosen.Provider && c.Hit.Id == chosen.Id))
            candidates.Insert(0, new MetadataCandidate(chosen, 1.0, "the current match"));

        var result = await MatchDialog.ShowAsync(
            MainWindow, planner.Identity.Title, planner.Identity.Kind, candidates,
            chosen, planner.MatchChosen,
            (query, kind, ct) => DiscPlanner.SearchAsync(
                MetadataProviders.Configured(kind), query, kind, null, ct));
        // The dialog is modal and awaited, so the user may have switched discs meanwhile; a result
        // for another disc is dropped.
        if (result is null || _current != g) return;

        var previousKind = planner.Identity.Kind;
        switch (result.Choice)
        {
            case MatchChoice.Pick:
                planner.ChooseMatch(result.Hit);
                break;
            case MatchChoice.None:
                planner.ChooseMatch(null);   // "Not this project": don't use metadata at all
                break;
            default:
                planner.ClearMatchChoice();  // back to the automatic pick
                break;
        }

        // Only a kind change re-proposes the queued jobs; for the same kind, recomputing names is
        // enough.
        if (planner.Identity.Kind != previousKind) ReclassifyQueue();

        LoadIdentityFields();
        RecomputeNames();
        CurrentDestinationChanged();
        QueueMetadataRefresh(g);
    }

    /// <summary>The show fields changed by hand.</summary>
    private void IdentityEdited()
    {
        var g = _current;
        // Writing the loaded fields back raises this same handler, so edits are ignored while the
        // fields are being loaded.
        if (_loadingIdentity || g is null) return;
        var identity = g.Planner.Identity;
        var kindChanged = identity.Kind != (IsTvShow ? DiscKind.TvShow : DiscKind.Movie);
        identity.Kind = IsTvShow ? DiscKind.TvShow : DiscKind.Movie;
        identity.Title = ShowTitle.Trim();
        // A year outside 1881 to 2199, or text that isn't a number, clears the year rather than
        // keeping the old one.
        identity.Year = int.TryParse(Year, out var y) && y is > 1880 and < 2200 ? y : null;
        identity.Season = int.TryParse(Season, out var s) && s > 0 ? s : null;
        // The first episode falls back to 1 when empty or not positive, unlike season, which
        // becomes null.
        identity.FirstEpisode = int.TryParse(FirstEpisode, out var e) && e > 0 ? e : 1;
        IdentitySource = "edited";
        if (kindChanged) ReclassifyQueue();
        RecomputeNames();
        CurrentDestinationChanged();
        QueueMetadataRefresh(g);
    }

    /// <summary>
    /// The disc's kind changed, so the queued jobs are proposed again under
    /// the new kind. They keep their titles, chapter range and source label;
    /// the rest of the naming is recomputed.
    /// </summary>
    private void ReclassifyQueue()
    {
        var g = _current;
        if (g is null) return;
        // The jobs are copied out first, because the loop refills the same Items collection.
        var old = g.Items.Select(q => q.Job).ToList();
        g.Items.Clear();
        foreach (var job in old)
        {
            var info = g.Map.GetTitle(job.DvdTitle);
            // A job whose title is no longer in the disc map is dropped from the queue.
            if (info is null) continue;
            RipJob fresh = g.Planner.ProposeForTitle(info, job.PickedFrom);
            fresh.StartChapter = job.StartChapter;
            fresh.EndChapter = job.EndChapter;
            fresh.SourceLabel = job.SourceLabel;  // keeps an edited label
            AddToQueue([fresh]);
        }
    }

    private void QueueMetadataRefresh(DiscGroupViewModel g)
    {
        // Cancels any pending lookup for this group, so only the newest one can apply its result.
        g.MetaCts?.Cancel();
        var cts = g.MetaCts = new CancellationTokenSource();
        _ = RefreshMetadataAsync(g, cts.Token);
    }

    /// <summary>
    /// Looks the disc up with the configured metadata services and re-proposes
    /// names with what it finds. With no service configured it only shows
    /// where the title came from, so naming works fully offline. Several
    /// lookups can overlap; <see cref="DiscGroupViewModel.Lookups"/> counts them.
    /// </summary>
    private async Task RefreshMetadataAsync(DiscGroupViewModel g, CancellationToken ct)
    {
        g.Lookups++;
        g.LookingUp = true;
        try
        {
            // Waits before any lookup; a newer call to QueueMetadataRefresh cancels this token, so
            // a burst of edits ends in one lookup.
            await Task.Delay(900, ct);  // quiet settle while the user is still typing
            var providers = MetadataProviders.Configured(g.Planner.Identity.Kind);
            if (providers.Count == 0)
            {
                if (g == _current)
                {
                    var s = g.Planner.Identity.Source;
                    IdentitySource = s is { Length: > 0 } ? "from " + s : "";
                }
                return;
            }

            var message = await g.Planner.RefreshMetadataAsync(providers, ct);
            // A newer refresh may have started while this one was waiting on the services; its
            // results then win and these are dropped.
            if (ct.IsCancellationRequested) return;
            g.RecomputeNames();
            // Names are recomputed for the group even when it is no longer on screen; only the
            // visible fields are left alone.
            if (g != _current) return;              // another disc is showing now
            LoadIdentityFields();                    // the looked-up title/year replaces OCR's guess
            RefreshTitleNames();
            RebuildOverlay();
            CurrentDestinationChanged();
            if (!string.IsNullOrWhiteSpace(message)) Status = message;
            CheckQueueTips();  // the disc might have turned out to be a show
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException e)
        {
            if (g == _current) Status = "Lookup failed: " + e.Message;
        }
        finally
        {
            // Lookups can overlap, so LookingUp clears only when the last one has finished, not
            // when any one does.
            g.Lookups--;
            if (g.Lookups == 0) g.LookingUp = false;
        }
    }

    private void RefreshTitleNames()
    {
        if (_planner is null) return;
        foreach (TitleRowViewModel row in Titles)
            (row.Label, row.Unsure) = _planner.TitleListName(row.Ttn);
    }

    // ---- background "scout" ----------------------------------------------

    /// <summary>
    /// Reads menu names ahead of the user in the background with the OCR
    /// engine chosen in the settings, until it is stopped. Startup never
    /// waits for any of this.
    /// </summary>
    private void StartScout(DiscGroupViewModel g)
    {
        // Any earlier pass is cancelled first, even if the new one cannot start for lack of VLC or
        // an OCR engine.
        g.ScoutCts?.Cancel();
        if (LibVLC is null) return;

        var provider = OcrProviders.Select(SettingsService.Current.OcrProvider,
            out var error);
        if (provider is null)
        {
            OcrStatus = "Menu reading is off: " + error;
            return;
        }

        var cts = g.ScoutCts = new CancellationTokenSource();
        g.ScoutStarted = true;
        // The menu targets are worked out before the pass starts; the 30 is passed as given to
        // MenuWalk.Targets.
        g.ScoutTargets = MenuWalk.Targets(g.Map, 30);
        g.ScoutRead.Clear();
        var scout = new MenuScout(g.Map, provider);
        g.Scouting = true;
        g.ScoutProgress = "";
        g.ScoutFraction = null;

        _ = Task.Run(async () =>
        {
            var progress = new Progress<ScoutProgress>(p => Dispatcher.UIThread.Post(() =>
            {
                // Progress from a pass that has since been cancelled or restarted is ignored,
                // since ScoutCts then points at a newer source.
                if (g.ScoutCts == cts) ShowScoutProgress(g, p.Read, p.Total);
            }));
            // Any failure in the background pass is only logged; the finish handler below still
            // runs.
            ScoutResult? result = null;
            try
            {
                result = await scout.RunAsync(g.WorkPath, (menu, labels) =>
                    Dispatcher.UIThread.InvokeAsync(() => ApplyMenuLabels(g, menu, labels, LabelOrigin.Scout)).GetTask(),
                    progress, cts.Token);
            }
            catch (Exception ex) { RipLog.Write("background menu reading failed: " + ex.Message); }
            // Posted to the UI thread, as the view model's state is only touched there.
            Dispatcher.UIThread.Post(() => ScoutHasFinished(g, cts, result, provider.Name));
        });
    }

    /// <summary>The user stopped the menu reading: it stays off for that disc.</summary>
    [RelayCommand]
    private void StopScout(DiscGroupViewModel? group)
    {
        // With no group given, every group still scouting is stopped.
        var groups = group is not null ? [group] : QueueGroups.Where(q => q.Scouting).ToList();
        foreach (var scouting in groups)
        {
            // Marks the group so the pass stays off for that disc until RestartScout clears the
            // flag.
            scouting.ScoutStoppedByUser = true;
            scouting.ScoutCts?.Cancel();
            scouting.Scouting = false;
        }
    }

    /// <summary>"Use Azure now": a fresh pass with the engine just chosen in Preferences.</summary>
    [RelayCommand]
    private void RestartScout()
    {
        var g = _current;
        if (g is null || IsRipping) return;
        g.ScoutStoppedByUser = false;
        StartScout(g);
    }

    /// <summary>The background reading moved on: show how far it is.</summary>
    private void ShowScoutProgress(DiscGroupViewModel g, int read, int total)
    {
        g.ScoutProgress = total > 0 ? $"{read} of {total} menu pages read" : "";
        g.ScoutFraction = total > 0 ? (double)read / total : null;
    }

    /// <summary>
    /// The background reading ended: the names are worked out again from all it read, and a
    /// pass that left buttons unread suggests a better engine.
    /// </summary>
    private void ScoutHasFinished(DiscGroupViewModel g, CancellationTokenSource cts, ScoutResult? result, string engine)
    {
        // A pass that was restarted meanwhile leaves the state to the newer one.
        if (g.ScoutCts != cts) return;
        g.Scouting = false;
        g.ScoutProgress = "";
        g.ScoutFraction = null;
        if (result is not null) RipLog.Write($"background menu reading of {g.DisplayName}: {result}");
        g.RecomputeNames();
        if (g == _current) RefreshTitleNames();
        if (result is not null && !cts.IsCancellationRequested && engine != "Azure") SuggestAzure(g, engine);
    }

    /// <summary>
    /// The engine could not read some of this disc's buttons: one calm
    /// suggestion, no popup.
    /// </summary>
    private void SuggestAzure(DiscGroupViewModel g, string engine)
    {
        // A disc that is neither queued nor showing gets no tip.
        if (!QueueGroups.Contains(g) && g != _current) return;
        // Counts only normally reachable titles that are not junk or duplicates and that still
        // have no label.
        var unlabeled = g.Map.Titles.Count(t => t.Reach == Reachability.Lives
            && t.JunkReason is null && t.DuplicateOf is null
            && g.Planner.LabelForTitle(t.Ttn) is null);
        if (unlabeled == 0) return;
        const string tipId = "ocr-upgrade";
        ShowTip(tipId,
            $"{engine} OCR couldn't read {unlabeled} menu button{(unlabeled == 1 ? "" : "s")} on this disc. "
            + "Azure AI Vision reads stylized menu fonts much better, and its free tier covers dozens of discs a month.",
            setUp: true);
    }

    /// <summary>
    /// Labels read for one of a disc's menus. They can arrive after the user
    /// has moved on; they are kept when the disc is still queued and has the
    /// menu's layout, or when it is the menu showing right now.
    /// </summary>
    private void ApplyMenuLabels(DiscGroupViewModel g, MenuNode menu, MenuLabels labels,
        LabelOrigin origin)
    {
        // Late labels are kept if the disc is still queued and has a menu with this layout;
        // otherwise only if this exact menu is showing now.
        if (!QueueGroups.Contains(g) || g.Map.Menus.All(m => m.LayoutKey != menu.LayoutKey))
        {
            if (g != _current || _tracker?.Menu != menu) return;
        }
        bool changed = g.Planner.SetLabels(menu, labels, origin);
        // Labels the OCR did not reject mark this menu as read.
        if (!labels.Rejected && g.ScoutRead.Add(menu.LayoutKey)) NamingChanged();
        g.RecomputeNames();

        if (g == _current)
        {
            if (changed) LoadIdentityFields();
            RefreshTitleNames();
            RebuildOverlay();
            CurrentDestinationChanged();
        }
        // New labels can improve the metadata match, so look again.
        QueueMetadataRefresh(g);
    }

    private void OnPlayerTitleChanged(int title)
    {
        _sync.OnPlayerTitleChanged(title);
        UpdateVideoAspect(title);
    }

    /// <summary>
    /// Sizes the picture area and the highlight overlay to the video that is
    /// playing, so a wide 16:9 feature isn't letterboxed inside a 4:3 area
    /// with overlays that don't line up. The aspect and resolution come from
    /// the title set's video attributes, or the current menu's; the button
    /// rectangles are measured against that resolution.
    /// </summary>
    private void UpdateVideoAspect(int vlcTitle)
    {
        VideoAttributes? video = null;
        if (_map is not null)
        {
            // Title numbers start at 1; 0 or below means a menu, so the menu's own video
            // attributes are used.
            if (vlcTitle > 0 && _map.GetTitle(vlcTitle) is { } info
                && _disc.TitleSets.TryGetValue(info.Vtsn, out var vts))
            {
                video = vts.TitleVideo;
            }
            else if (_tracker?.Menu is { } menu)       // menus and extras
            {
                video = menu.Video;
            }
        }

        // The area is 880 wide and 495 high for 16:9 (880 x 9 / 16) or 660 high for 4:3 (880 x 3 /
        // 4).
        bool wide = video?.IsWide ?? false;
        VideoWidth = 880;
        VideoHeight = wide ? 495 : 660;
        // With no attributes known, button rectangles are measured against 720 x 480.
        OverlayWidth = video?.Width ?? 720;
        OverlayHeight = video?.Height ?? 480;
    }

    private void OnTrackerChanged()
    {
        var t = _tracker;
        if (t is null) return;

        UpdateVideoAspect(t.Status == TrackStatus.PlayingTitle ? t.PlayingTitle?.Ttn ?? 0 : 0);

        string text = t.Status switch
        {
            TrackStatus.Confirmed when t.SelectedButton is not null =>
                $"{MenuDisplayName(t.Menu!)} - button {t.Selected} highlighted",
            TrackStatus.Expected or TrackStatus.Confirmed =>
                MenuDisplayName(t.Menu!) + " (expected - press an arrow key to confirm)",
            TrackStatus.PlayingTitle =>
                $"Playing title {t.PlayingTitle?.Ttn}",
            _ => "Menu not recognized yet - press an arrow key while a menu is showing",
        };

        SyncText = text + (string.IsNullOrWhiteSpace(t.LastEvent) ? "" : $"   ({t.LastEvent})");
        RebuildOverlay();

        // Read the current menu's names if they aren't known yet (once per
        // layout); the reading waits a moment for the menu to settle.
        var menu = t.Menu;
        // _ocrPending makes each layout be read at most once, even if the tracker reports the same
        // menu again.
        if (menu is not null && _planner is not null && !_planner.HasScreenLabels(menu)
            && _ocrPending.Add(menu.LayoutKey))
        {
            OcrMenuAfterDelayAsync(menu);
        }
    }

    private string MenuDisplayName(MenuNode m) => m switch
    {
        null => "Menu",
        _ when m.MenuType == MenuType.Root => "Main menu",
        _ when m.MenuType == MenuType.Chapter => "Chapter menu",
        _ when m.MenuType == MenuType.Audio => "Audio menu",
        _ when m.MenuType == MenuType.Subpicture => "Subtitle menu",
        _ when m.MenuType == MenuType.Title => "Disc title menu",
        _ => m.Name,
    };

    /// <summary>
    /// Rebuilds the overlay boxes for the menu we're in. Uses cached OCR labels only.
    /// </summary>
    private void RebuildOverlay()
    {
        Overlay.Clear();
        var t = _tracker;
        var menu = t?.Menu;
        // No boxes while a title plays, since the menu's buttons are not on screen then.
        if (menu is not null && t!.Status != TrackStatus.PlayingTitle && _planner is not null)
        {
            var labels = _planner.LabelsFor(menu);

            foreach (var bn in menu.Buttons.Where(b => b.Button.HasArea))
            {
                var b = bn.Button;
                var text = labels?.For(b.Number);
                // The same jobs queueing this button would add, so the box
                // shows as queued only when all of them are.
                var jobs = bn.Target.Kind == TargetKind.Title
                    ? _planner!.ProposeForButton(menu, bn)
                    : [];
                // A box with no jobs is never shown as queued.
                bool justQueued = jobs.Count > 0 && jobs.All(j =>
                    CurrentItems.Any(q => q.Job.SameContentAs(j)));
                Overlay.Add(new OverlayButtonViewModel
                {
                    Number = b.Number,
                    X = b.X0, Y = b.Y0, Width = b.Width, Height = b.Height,
                    Kind = bn.Target.Kind,
                    IsHidden = bn.IsHidden,
                    IsSelected = b.Number == t!.Selected,
                    IsQueued = justQueued,
                    Tooltip = OverlayTooltip(bn, text, jobs)
                });
            }
        }
        OverlayChanged?.Invoke();
    }

    private string OverlayTooltip(MenuButtonNode bn, string? label, List<RipJob> jobs)
    {
        switch (bn.Target.Kind)
        {
            case TargetKind.Title when jobs.Count > 1:
                return $"Queue all {jobs.Count} episodes";
            case TargetKind.Title when jobs.Count == 1:
                // Names the job here so the tooltip shows the same file name the queue would use.
                _planner!.ApplyNames([jobs[0]], SettingsService.Current.LibraryNaming());
                return "Queue: " + Path.GetFileNameWithoutExtension(jobs[0].RelativePath)
                    + (bn.IsHidden ? "  (hidden button)" : "");
            case TargetKind.Title:
                return "Plays something that isn't a rippable title";
            case TargetKind.Unresolved:
                return bn.Target.Detail ?? "Destination unknown";
            default:
                return "";
        }
    }

    // ---- player controls --------------------------------------------------

    [RelayCommand] private Task NavUpAsync() => _sync.NavigateAsync(NavDirection.Up);
    [RelayCommand] private Task NavDownAsync() => _sync.NavigateAsync(NavDirection.Down);
    [RelayCommand] private Task NavLeftAsync() => _sync.NavigateAsync(NavDirection.Left);
    [RelayCommand] private Task NavRightAsync() => _sync.NavigateAsync(NavDirection.Right);

    [RelayCommand] private void DiscMenu() => _sync.MenuCall();

    [RelayCommand]
    private void PlayPause()
    {
        if (MediaPlayer is null || !HasDisc) return;
        // A stopped, ended, untouched or failed player restarts the disc; otherwise it toggles
        // pause.
        if (MediaPlayer.State is VLCState.Stopped or VLCState.Ended or VLCState.NothingSpecial or VLCState.Error)
            PlayDisc();
        else
            MediaPlayer.Pause();
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        if (MediaPlayer is null || !HasDisc) return;
        await StopPlayerAsync();
        _tracker?.Reset();
        Overlay.Clear();
        OverlayChanged?.Invoke();
    }

    [RelayCommand]
    private void PrevChapter()
    {
        var p = MediaPlayer;
        // Title 0 or below is a menu, where chapter skipping does not apply.
        if (p is not null && p.Title > 0) p.PreviousChapter();
    }

    [RelayCommand]
    private void NextChapter()
    {
        var p = MediaPlayer;
        if (p is not null && p.Title > 0) p.NextChapter();
    }

    [RelayCommand]
    private void QueueHighlighted()
    {
        var t = _tracker;
        if (t?.Menu is not null && t.SelectedButton is not null)
            QueueButton(t.Menu, t.SelectedButton);
        else
            Status = "No menu button is highlighted.";
    }

    /// <summary>Clicking a box on the overlay: navigate there and queue what it plays.</summary>
    public async Task OverlayClickedAsync(int button)
    {
        var t = _tracker;
        if (t?.Menu is null) return;
        var bn = t.Menu.GetButton(button);
        if (bn is null) return;

        switch (bn.Target.Kind)
        {
            case TargetKind.Title:
                QueueButton(t.Menu, bn);
                break;
            case TargetKind.Menu:
                if (!await _sync.GoToButtonAsync(button, activate: true))
                    ShowToast(bn.IsHidden
                        ? "That's a hidden button the player's arrows can't reach"
                        : "Couldn't get there - try the arrow keys");
                break;
            default:
                ShowToast("This button's destination couldn't be worked out");
                Status = bn.Target.Detail ?? "";
                break;
        }
    }

    /// <summary>Double-clicking a box on the overlay: navigate there and play what it plays.</summary>
    public async Task OverlayPlayAsync(int button)
    {
        var t = _tracker;
        if (t?.Menu is null) return;
        if (!await _sync.GoToButtonAsync(button, activate: true))
            ShowToast("Couldn't get there - try the arrow keys");
    }

    private void QueueButton(MenuNode menu, MenuButtonNode bn)
    {
        if (_planner is null) return;

        // One button can lead to several jobs.
        var proposals = _planner.ProposeForButton(menu, bn);
        if (proposals.Count == 0)
        {
            Status = bn.Target.Kind == TargetKind.Title
                ? "That button plays a part of the disc that isn't a title."
                : "That button doesn't play a title.";
            return;
        }

        AddToQueue(proposals);

        // If we haven't read this menu's names yet, try now; the proposal
        // improves as soon as the labels arrive (once per layout, not per button).
        if (!_planner.HasScreenLabels(menu) && _ocrPending.Add(menu.LayoutKey))
            _ = ReadMenuTextAsync(null, menu, false);
    }

    /// <summary>Queues one title from the title list.</summary>
    [RelayCommand]
    private void QueueTitle(TitleRowViewModel row)
    {
        if (row is null || _planner is null) return;
        // Jobs queued from the title list are labelled "All titles" as their source.
        AddToQueue([_planner.ProposeForTitle(row.Info, "All titles")]);
    }

    [RelayCommand]
    private void QueueAllEpisodes()
    {
        if (_planner is null) return;
        var proposals = _planner.ProposeAllEpisodes().ToList();
        if (proposals.Count == 0)
        {
            Status = "No episodes found on this disc.";
            return;
        }
        AddToQueue([.. proposals]);
    }

    [RelayCommand]
    private void QueueAllExtras()
    {
        if (_planner is null) return;
        var proposals = _planner.ProposeAllExtras(includeUnreferenced: true).ToList();
        if (proposals.Count == 0)
        {
            Status = "No extras found on this disc.";
            return;
        }
        AddToQueue([.. proposals]);
    }

    [RelayCommand]
    private void QueueLikely()
    {
        if (_planner is null) return;
        var proposals = _planner.ProposeLikely().ToList();
        if (proposals.Count == 0)
        {
            Status = "Couldn't tell what's worth ripping on this disc; pick titles from the menu or the list.";
            return;
        }
        AddToQueue([.. proposals]);
    }

    [RelayCommand]
    private void QueueEverything()
    {
        if (_planner is null) return;

        List<RipJob> all = [];
        if (_planner.MainFeature is { } feature)
            all.Add(_planner.ProposeForTitle(feature, "Main feature"));
        all.AddRange(_planner.ProposeAllEpisodes());
        all.AddRange(_planner.ProposeAllExtras(includeUnreferenced: true));
        AddToQueue([.. all]);
    }

    /// <summary>
    /// "Queue with full menus": queues everything on the disc at the whole-disc
    /// menu level, then checks which titles the menus lead to. The window stays
    /// usable meanwhile, so the next disc can be opened.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task QueueAllWithFullMenusAsync()
    {
        // The group is captured once so that a disc opened during the check does not receive its
        // results.
        if (_planner is null || _current is not { } queueGroup || queueGroup.CheckingMenus) return;

        List<RipJob> all = [];
        if (_planner.MainFeature is { } feature)
            all.Add(_planner.ProposeForTitle(feature, "Main feature"));
        all.AddRange(_planner.ProposeAllEpisodes());
        all.AddRange(_planner.ProposeAllExtras(includeUnreferenced: true));
        AddToQueue([.. all], group: queueGroup);

        SelectedMenuLevel = MenuLevelChoice.For(MenuExportLevel.Full);
        // CheckingMenus blocks a second run for this group while the check is in progress.
        queueGroup.CheckingMenus = true;
        try
        {
            ShowToast($"Queued {queueGroup.Items.Count} items; now checking which titles the menus lead to. You can open the next disc meanwhile.");
            await FillMenuGapsAsync(queueGroup);
        }
        finally { queueGroup.CheckingMenus = false; }

        // The group may have been removed while the check ran; no status is shown for it then.
        if (!QueueGroups.Contains(queueGroup)) return;  // removed while the check ran
        var text = $"Queued the whole disc ({queueGroup.Items.Count} items) with its menus"
            + (QueueGroups.Count > 1 ? ": " + queueGroup.DisplayName : "");
        Status = text;
        ShowToast(text);
    }
}
