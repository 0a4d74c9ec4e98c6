/*
 * Command handlers that activate the highlighted menu button, read on-screen menu text by OCR and
 * apply it as button labels, open preferences, and preview a disc title. They share class state:
 * the current disc group, the sync and tracker objects, the media player and a pending-OCR
 * collection keyed by menu layout. Outcomes are reported through the Status and OcrStatus
 * properties; caught exceptions become messages there.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Sync;
using DVDTamer.UI.Dialogs;
using LibVLCSharp.Shared;
using OpenVideoMenu.Dvd;
using OpenVideoMenu.Dvd.Machine;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    async Task NavActivateAsync()
    {
        await _sync.ActivateAsync();
        // Give the menu a moment to move; if the player is still in the menus, tracking is lost.
        if (_tracker?.Status is TrackStatus.Expected or TrackStatus.Confirmed)
        {
            // The status is tested again after the wait because tracking may have changed
            // meanwhile; Lost is called only if tracking still holds and the player reports title
            // 0.
            await Task.Delay(2500);
            if (_tracker?.Status is TrackStatus.Expected or TrackStatus.Confirmed && MediaPlayer is { Title: 0 })
            {
                _tracker.Lost("the player stayed in the menus; press an arrow key to re-sync");
            }
        }
    }

    /// <summary>Reads the button text of the menu on screen with the configured OCR provider and
    /// applies it as labels to the active group.</summary>
    async Task ReadMenuTextAsync(DiscGroupViewModel? forGroup, MenuNode menu, bool force)
    {
        // The group is captured once so every later await works on the same group even if the
        // current one changes.
        var group = _current;
        // A null forGroup accepts whichever group is current; a non-null one that no longer
        // matches cancels the read.
        if (group is null || (forGroup is not null && group != forGroup))
        {
            return;
        }

        // Select returns null when no provider can be used, putting the reason in why.
        var ocr = OcrProviders.Select(SettingsService.Current.OcrProvider, out var why);
        if (ocr is null)
        {
            OcrStatus = "Menu text: " + why;
            return;
        }

        var frame = CaptureFrame();
        if (frame is null)
        {
            return;
        }

        try
        {
            OcrStatus = $"Reading menu text ({ocr.Name})...";
            // PNG encoding runs on a worker thread so the UI stays responsive.
            var png = await Task.Run(() => frame.ToPng());
            var page = await ocr.RecognizeAsync(png, default);
            var labels = MenuLabeler.Assign(menu.Buttons.Select(b => b.Button).ToList(), menu.Video, page);
            if (labels.Rejected)
            {
                // Each outcome that applies no labels removes the layout's pending entry.
                _ocrPending.Remove(menu.LayoutKey);
                OcrStatus = $"Menu text ({ocr.Name}): that screen was a legal notice, not a menu; ignored.";
                return;
            }

            if (labels.ButtonText.Count == 0)
            {
                _ocrPending.Remove(menu.LayoutKey);
                // The word "yet" appears only for automatic reads, where force is false.
                OcrStatus = $"Menu text ({ocr.Name}): no button text on screen{(force ? "" : " yet")}; nothing changed. Use \"Read menu text\" to retry.";
                return;
            }

            // Example: ButtonText {2: "Play", 1: "Scenes"} yields "#1 Scenes | #2 Play".
            var read = string.Join(" | ", labels.ButtonText.OrderBy(b => b.Key).Select(b => $"#{b.Key} {b.Value}"));
            // A group with no planner gives null here, so the labels are applied.
            var other = group.Planner?.ScreenOfAnotherMenu(menu, labels);
            if (other is not null)
            {
                _ocrPending.Remove(menu.LayoutKey);
                OcrStatus = $"Menu text ({ocr.Name}): the screen read looked like another menu ({other.Name}); ignored.";
                LogScreenRead(group, $"{menu.Name} [{menu.LayoutKey}]: IGNORED, looks like {other.Name} [{other.LayoutKey}]: {read}");
                return;
            }

            LogScreenRead(group, $"{menu.Name} [{menu.LayoutKey}]{(force ? " (Read menu text)" : "")}: {read}");
            ApplyMenuLabels(group, menu, labels, LabelOrigin.Screen);
            // For example, 3 labeled buttons on a five-button menu reports "3 of 5 buttons
            // labeled."
            OcrStatus = $"Menu text read ({ocr.Name}): {labels.ButtonText.Count} of {menu.Buttons.Count} buttons labeled.";
        }
        catch (Exception ex)
        {
            _ocrPending.Remove(menu.LayoutKey);
            OcrStatus = "Menu text: " + ex.Message;
        }
    }

    [RelayCommand]
    async Task OpenPreferencesAsync()
    {
        if (MainWindow is null)
        {
            return;
        }

        var vm = new PreferencesViewModel();
        var window = new PreferencesWindow { DataContext = vm };
        // The view model closes its own window through this delegate.
        vm.CloseAction = window.Close;
        await window.ShowDialog(MainWindow);
        // Runs after the dialog closes, however it was closed.
        AfterSettingsChanged();
    }

    /// <summary>Plays the given title, starting the disc first (and waiting for it) if nothing is playing.</summary>
    [RelayCommand]
    async Task PreviewTitleAsync(TitleRowViewModel? row)
    {
        if (row is null || MediaPlayer is null || !HasDisc)
        {
            return;
        }

        try
        {
            if (MediaPlayer.State is VLCState.NothingSpecial or VLCState.Stopped or VLCState.Ended or VLCState.Error)
            {
                PlayDisc();
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Polls every 100 ms for up to 10 seconds until playback starts and the title
                // exists; title 3 needs TitleCount of at least 4.
                while ((MediaPlayer.State != VLCState.Playing || MediaPlayer.TitleCount <= row.Ttn) && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(100);
                }

                // Only the title count is checked after the loop, so a disc that lists enough
                // titles but is not yet Playing still proceeds.
                if (MediaPlayer.TitleCount <= row.Ttn)
                {
                    Status = $"The disc didn't start in time to play title {row.Ttn}; try again.";
                    return;
                }
            }

            MediaPlayer.Title = row.Ttn;
            _tracker?.OnTitlePlaying(row.Ttn);
        }
        catch (Exception ex)
        {
            Status = $"Couldn't play title {row.Ttn}: {ex.Message}";
        }
    }
}
