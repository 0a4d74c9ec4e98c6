/*
 * Handles the change hooks that the toolkit generates for observable properties, re-raising
 * dependent computed properties and rerunning naming, identity or title-list updates. Edits to
 * show title, season and first episode mark the matching planner flag as user-set, except while
 * _loadingIdentity is true. Menu-level and output choices are saved to settings only when they
 * differ from the stored value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DVDTamer.Core;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    partial void OnHasDiscChanged(bool value)
    {
        NamingChanged();
        OnPropertyChanged(nameof(ShowDropHint));
    }

    partial void OnIsRippingChanged(bool value)
    {
        NamingChanged();
    }

    partial void OnBusyTextChanged(string value)
    {
        NamingChanged();
    }

    partial void OnShowJunkTitlesChanged(bool value)
    {
        RefreshVisibleTitles();
    }

    partial void OnIsTvShowChanged(bool value)
    {
        IdentityEdited();
    }

    partial void OnShowTitleChanged(string value)
    {
        // This is skipped while _loadingIdentity is set or no planner exists, so only user edits
        // lock the title.
        if (!_loadingIdentity && _planner != null)
        {
            _planner.TitleLocked = true;
        }

        IdentityEdited();
    }

    partial void OnYearChanged(string value)
    {
        IdentityEdited();
    }

    partial void OnSeasonChanged(string value)
    {
        if (!_loadingIdentity && _planner != null)
        {
            _planner.SeasonLocked = true;
        }

        IdentityEdited();
    }

    partial void OnFirstEpisodeChanged(string value)
    {
        if (!_loadingIdentity && _planner != null)
        {
            _planner.FirstEpisodeManual = true;
        }

        IdentityEdited();
    }

    partial void OnIdentitySourceChanged(string value)
    {
        OnPropertyChanged(nameof(ShowTvdbAttribution));
        OnPropertyChanged(nameof(ShowTmdbAttribution));
    }

    partial void OnCopyTextChanged(string? value)
    {
        NamingChanged();
        OnPropertyChanged(nameof(ShowDropHint));
        OnPropertyChanged(nameof(IsCopying));
    }

    partial void OnSelectedMenuLevelChanged(MenuLevelChoice value)
    {
        // A null choice, or one equal to the saved default, writes nothing, so programmatic
        // selections don't trigger a settings save.
        if (value is null || value.Level == SettingsService.Current.DefaultMenuLevel)
        {
            return;
        }

        SettingsService.Current.DefaultMenuLevel = _defaultMenuLevelSeen = value.Level;
        SettingsService.Save();
    }

    partial void OnSelectedOutputChanged(OutputChoice? oldValue, OutputChoice? newValue)
    {
        OnPropertyChanged(nameof(RipButtonText));
        // The static extension is set before the loop so that each item's Refresh sees the new
        // format.
        QueueItemViewModel.OutputExtension = OutputFormats.ExtensionFor(newValue?.Key);
        foreach (var item in AllItems)
        {
            item.Refresh();
        }

        // The display updates above run even during loading; only the settings change is gated,
        // and only for a new key.
        if (_loadingOutputs || newValue is null || newValue.Key == SettingsService.Current.OutputFormat)
        {
            return;
        }

        ChooseOutputAsync(oldValue, newValue);
    }
}
