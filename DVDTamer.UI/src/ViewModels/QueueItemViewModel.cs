using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// One selectable episode in the season this title is filed under.
/// </summary>
public sealed record EpisodeChoice(int Number, string Name)
{
    /// <summary>
    /// Two-digit code, such as "e03" for 3 or "e12" for 12.
    /// </summary>
    public string Code => $"e{Number:00}";
    public override string ToString() => $"{Number}. {Name}";

    /// <summary>The text the episode picker shows for this choice.</summary>
    public string Line => ToString();

    /// <summary>The menu scan's guess for this episode, shown as a hint beside it; null when it has none.</summary>
    public string? Suggestion { get; init; }

    public bool HasSuggestion => Suggestion is not null;
}

/// <summary>
/// One title's worth of a rip job's information: editable naming fields bound to a
/// <see cref="RipJob"/>, and the status line the UI shows while it moves through its stages.
/// </summary>
public sealed partial class QueueItemViewModel : ObservableObject
{
    /// <summary>The file extension new queue items are saved as - the DVD library setting.</summary>
    public static string OutputExtension { get; set; } = "mkv";

    /// <summary>Everything the role popup offers.</summary>
    public static IReadOnlyList<ContentRole> Roles { get; } = Enum.GetValues<ContentRole>();

    /// <summary>Everything the extra-type popup offers.</summary>
    public static IReadOnlyList<PlexExtraType> ExtraTypes { get; } = Enum.GetValues<PlexExtraType>();

    private readonly Action _onNamingChanged;
    private readonly Func<IReadOnlyList<MetadataEpisode>> _seasonEpisodes;
    private bool _syncing;

    /// <summary>What naming had chosen for the role and its two marks before the role was first set by hand, so resetting naming goes back to that.</summary>
    private (ContentRole Role, bool BonusDemoted, bool NamePromoted)? _autoRole;

    public QueueItemViewModel(RipJob job, Action onNamingChanged, Func<IReadOnlyList<MetadataEpisode>>? seasonEpisodes = null)
    {
        Job = job;
        _onNamingChanged = onNamingChanged;
        // With no season source the picker always gets an empty list, so HasEpisodeChoices stays
        // false.
        _seasonEpisodes = seasonEpisodes ?? (() => Array.Empty<MetadataEpisode>());
        Refresh();
    }

    public RipJob Job { get; }

    /// <summary>True for an episode whose season is in the catalogue - the picker has a list to offer.</summary>
    public bool HasEpisodeChoices => IsEpisode && EpisodeChoices.Count > 0;

    /// <summary>True while the name came from a guess the user hasn't agreed to. <see cref="CheckTip"/> says why.</summary>
    public bool NeedsCheck => Job.NeedsCheck;

    /// <summary>
    /// Empty for any other source, including a name confirmed or typed by hand.
    /// </summary>
    public string CheckTip => Job.NameSource switch
    {
        NameSource.MetadataByOrder => "Named from the episode list by disc order only; the numbering hasn't been confirmed. Pick the right episode if it's off.",
        NameSource.ScoutOcr when Job.SpecialEpisode is not null => "Matched to one of the show's specials by the background menu scan's reading. Change the type to keep it an ordinary extra.",
        NameSource.ScoutOcr => "Read by the background menu scan, which can mix up screens. Showing this menu, or clicking it, reads it for real.",
        NameSource.Placeholder => "No words on the disc name this (a picture button, or no menu leads to it). Type a name if you know what it is.",
        _ => "",
    };

    /// <summary>True when any naming field has been set by hand.</summary>
    public bool IsManual => Job.NameManual || Job.EpisodeManual || Job.SpecialDeclined || Job.RoleManual;

    /// <summary>True when the title is filed as an episode.</summary>
    public bool IsEpisode => Role == ContentRole.Episode;

    public bool IsExtra => Role == ContentRole.Extra;

    public string Source =>
        $"Title {Job.DvdTitle}{(Job.IsWholeTitle ? "" : $" {Job.ChapterText}")}" +
        $"  ·  {Job.Duration:h\\:mm\\:ss}"
        + (Job.Angle > 1 ? $"  ·  angle {Job.Angle}" : "")
        + (Job.FromHiddenButton ? "  ·  hidden button" : "");

    public void Refresh()
    {
        // Every property set below raises its On...Changed hook; this flag makes those hooks
        // return early so copying the job into the fields is not taken as a hand edit that would
        // set the manual marks and call back into naming.
        _syncing = true;
        Role = Job.Role;
        ExtraType = Job.ExtraType;
        // The one Name field stands for a different job field per role: episode title, movie
        // version, or extra name.
        Name = (Job.Role switch
        {
            ContentRole.Episode => Job.EpisodeTitle,
            ContentRole.Movie => Job.Version,
            _ => Job.ExtraName,
        }) ?? "";
        Episode = Job.Episode?.ToString() ?? "";
        EpisodeChoices = Job.Role == ContentRole.Episode
            ? [.. _seasonEpisodes().Select(e => new EpisodeChoice(e.Number, e.Name))]
            : [];
        // Null when the job has no episode number or the season list lacks it, which leaves the
        // picker empty.
        SelectedEpisode = EpisodeChoices.FirstOrDefault(c => c.Number == Job.Episode);
        // Once finished, take the extension of the file actually written, not the DVD's
        // setting, so this row can't claim a container the file isn't.
        var outputFile = Job.OutputFile;
        // For example, a job path of "Show/s01e02" becomes "Show/s01e02.mkv" while queued, but
        // takes ".mp4" once done if the file written was an mp4.
        RelativePath = outputFile is not null && Job.Status == RipJobStatus.Done
            ? Path.ChangeExtension(Job.RelativePath, Path.GetExtension(outputFile))
            : Path.ChangeExtension(Job.RelativePath, OutputExtension);
        // Queued rows show no status line; every later stage shows the job's status with its
        // message.
        Status = Job.Status == RipJobStatus.Queued ? "" : $"{Job.Status}: {Job.Message}";
        Progress = Job.Progress;
        // These computed properties have no backing field, so they are raised by hand after the
        // fields they depend on change.
        OnPropertyChanged(nameof(IsEpisode));
        OnPropertyChanged(nameof(IsExtra));
        OnPropertyChanged(nameof(Source));
        OnPropertyChanged(nameof(HasEpisodeChoices));
        OnPropertyChanged(nameof(NeedsCheck));
        OnPropertyChanged(nameof(CheckTip));
        OnPropertyChanged(nameof(IsManual));
        // Cleared last, after every field and notification, so a handler that runs during the
        // notifications still sees a sync in progress.
        _syncing = false;
    }

    [RelayCommand]
    private void ResetNaming()
    {
        Job.NameManual = false;
        Job.EpisodeManual = false;
        Job.SpecialDeclined = false;
        // Only a role set by hand is rolled back; _autoRole is filled on the first hand edit, so
        // without one the job's current role is already naming's own choice.
        if (Job.RoleManual && _autoRole is var (role, bonusDemoted, namePromoted))
        {
            Job.Role = role;
            Job.BonusDemoted = bonusDemoted;
            Job.NamePromoted = namePromoted;
        }
        Job.RoleManual = false;
        // The fields are not reset here; the callback is expected to rerun naming and refresh this
        // row from the job.
        _onNamingChanged();
    }

    [ObservableProperty] private string name = "";
    [ObservableProperty] private ContentRole role;
    [ObservableProperty] private PlexExtraType extraType;
    [ObservableProperty] private string episode = "";
    [ObservableProperty] private string relativePath = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private double progress;
    [ObservableProperty] private bool showDetails;
    [ObservableProperty] private IReadOnlyList<EpisodeChoice> episodeChoices = Array.Empty<EpisodeChoice>();
    [ObservableProperty] private EpisodeChoice? selectedEpisode;

    partial void OnRoleChanged(ContentRole value)
    {
        if (_syncing) return;
        // Remember what naming chose before the first hand edit, so resetting can return to it.
        if (!Job.RoleManual)
            _autoRole = (Job.Role, Job.BonusDemoted, Job.NamePromoted);
        Job.Role = value;
        Job.RoleManual = true;
        // A deliberate role change replaces both marks, in either direction: choosing Bonus
        // clears a promotion, and choosing the opposite reinterprets the title outright.
        Job.BonusDemoted = false;
        Job.NamePromoted = false;
        // The field doubles as the title a film or episode is filed under: choosing Extra on a
        // title whose name was never typed leaves the extra nameless unless the title's own name
        // carries over. An existing extra name is never overwritten.
        if (value == ContentRole.Extra && string.IsNullOrWhiteSpace(Job.ExtraName))
            Job.ExtraName = Job.EpisodeTitle ?? Job.SourceLabel;
        // The converse: an episode without a title of its own takes the extra's name rather
        // than naming nothing. Choosing a roster entry overwrites this again.
        if (value == ContentRole.Episode && string.IsNullOrWhiteSpace(Job.EpisodeTitle))
            Job.EpisodeTitle = Job.ExtraName;
        _onNamingChanged();
    }

    // Choosing a type by hand declines any special the scan matched; resetting naming undoes that.
    partial void OnExtraTypeChanged(PlexExtraType value)
    {
        if (_syncing) return;
        Job.ExtraType = value;
        Job.SpecialDeclined = true;
        _onNamingChanged();
    }

    partial void OnNameChanged(string value)
    {
        if (_syncing) return;
        if (Job.Role == ContentRole.Episode) Job.EpisodeTitle = value;
        else if (Job.Role == ContentRole.Movie) Job.Version = string.IsNullOrWhiteSpace(value) ? null : value;
        else Job.ExtraName = value;
        // Clearing the field to blank counts as handing the name back to naming, not as a typed
        // empty name.
        Job.NameManual = !string.IsNullOrWhiteSpace(value);
        _onNamingChanged();
    }

    // A typed episode number is kept over naming's own; clearing it hands the number back.
    partial void OnEpisodeChanged(string value)
    {
        if (_syncing) return;
        Job.Episode = int.TryParse(value, out var number) && number > 0 ? number : null;
        Job.EpisodeManual = Job.Episode is not null;
        _onNamingChanged();
    }

    partial void OnSelectedEpisodeChanged(EpisodeChoice? value)
    {
        // A null selection comes from the list being replaced or cleared, not from the user, so it
        // must not wipe the job's episode.
        if (_syncing || value is null) return;
        Job.Episode = value.Number;
        Job.EpisodeManual = true;
        // Picking an episode also names the title after it, so both the episode and name marks are
        // set.
        Job.EpisodeTitle = value.Name;
        Job.NameManual = true;
        _onNamingChanged();
    }
}
