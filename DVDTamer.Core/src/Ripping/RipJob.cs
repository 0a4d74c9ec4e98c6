using DVDTamer.Core.Naming;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// One item of the rip queue: which part of the disc to rip, how naming files it in the library,
/// and how far the rip has got. Naming, the menu export and the UI all read and write the same job.
/// </summary>
public sealed class RipJob
{
    /// <summary>The disc's own title number (TTN), what the ripper and HandBrake's -t select.</summary>
    public int DvdTitle { get; set; }

    /// <summary>First chapter ripped, 1-based; 1 for a whole title.</summary>
    public int StartChapter { get; set; } = 1;

    /// <summary>Last chapter ripped; null rips to the end of the title.</summary>
    public int? EndChapter { get; set; }

    /// <summary>The camera angle to rip, 1 for the normal one.</summary>
    public int Angle { get; set; } = 1;

    /// <summary>The job of angle 1 this job is another angle of, so the menus offer both as one item.</summary>
    public RipJob? AngleOf { get; set; }

    /// <summary>The whole title, from its first chapter to its end: the form a whole-title job always takes.</summary>
    public bool IsWholeTitle => StartChapter <= 1 && EndChapter is null;

    /// <summary>The title's chapter starts, so a chapter range can be turned into times without the disc.</summary>
    public IReadOnlyList<TimeSpan> ChapterStarts { get; set; } = [];

    /// <summary>The chapter range for labels, e.g. "ch 3-5", "ch 3" or "ch 3-end".</summary>
    public string ChapterText =>
        EndChapter is not { } end ? $"ch {StartChapter}-end"
        : end == StartChapter ? $"ch {StartChapter}"
        : $"ch {StartChapter}-{end}";

    /// <summary>The length of what is ripped; the whole title's length is <see cref="TitleDuration"/>.</summary>
    public TimeSpan Duration { get; set; }

    /// <summary>The length of the whole title, which a scan of the disc can be checked against.</summary>
    public TimeSpan TitleDuration { get; set; }

    /// <summary>Movie, episode or extra: decides where naming files it.</summary>
    public ContentRole Role { get; set; }

    /// <summary>Set when the user chose the role, so naming leaves it alone.</summary>
    public bool RoleManual { get; set; }

    /// <summary>Set when the user typed the name, so naming leaves it alone.</summary>
    public bool NameManual { get; set; }

    /// <summary>Set when the user picked the episode number.</summary>
    public bool EpisodeManual { get; set; }

    /// <summary>The user said this is not one of the show's specials.</summary>
    public bool SpecialDeclined { get; set; }

    /// <summary>Naming took the job out of the episodes and made it a bonus.</summary>
    public bool BonusDemoted { get; set; }

    /// <summary>Naming made the job an episode although it first looked like an extra.</summary>
    public bool NamePromoted { get; set; }

    /// <summary>Only a hidden button (or none) leads to it, which the queue row shows.</summary>
    public bool FromHiddenButton { get; set; }

    /// <summary>The words the disc uses for it (a menu button's text), "" when none.</summary>
    public string SourceLabel { get; set; } = "";

    /// <summary>Where in the program the job was picked, so it can be proposed again the same way.</summary>
    public string PickedFrom { get; set; } = "";

    /// <summary>Which method gave the name.</summary>
    public NameSource NameSource { get; set; }

    /// <summary>
    /// The name is a guess the user hasn't confirmed: by disc order, by the background scan, or a
    /// placeholder.
    /// </summary>
    public bool NeedsCheck => !NameManual &&
        NameSource is NameSource.MetadataByOrder or NameSource.ScoutOcr or NameSource.Placeholder;

    public string? ExtraName { get; set; }
    public string? EpisodeTitle { get; set; }

    /// <summary>The movie version ("Director's Cut") that tells two cuts of a film apart.</summary>
    public string? Version { get; set; }

    public PlexExtraType ExtraType { get; set; }
    public int? Season { get; set; }
    public int? Episode { get; set; }

    /// <summary>The last episode of a double episode in one title.</summary>
    public int? EpisodeEnd { get; set; }

    /// <summary>The season 0 episode number when the job is one of the show's specials.</summary>
    public int? SpecialEpisode { get; set; }

    /// <summary>Part number of a film split over discs.</summary>
    public int? Part { get; set; }

    /// <summary>An extra of the whole show rather than of the season.</summary>
    public bool ShowLevelExtra { get; set; }

    /// <summary>The library path naming chose, relative to the output root, with the ".mkv" extension.</summary>
    public string RelativePath { get; set; } = "";

    /// <summary>The file written, once there is one.</summary>
    public string? OutputFile { get; set; }

    public RipJobStatus Status { get; set; }

    /// <summary>Why the job failed or was skipped, or what the rip noted.</summary>
    public string? Message { get; set; }

    /// <summary>How far the job has got, 0 to 1.</summary>
    public double Progress { get; set; }

    /// <summary>The near-duplicate title whose own cells this job holds.</summary>
    public int? OwnCellsOf { get; set; }

    /// <summary>The program chain that no title plays, for a clip only a menu button reaches.</summary>
    public (int Vts, int Pgc)? OrphanPgc { get; set; }

    /// <summary>Where the ripped file's pieces lie on the disc, so the menu export can find them in it.</summary>
    public DvdTitleStream? Layout { get; set; }

    /// <summary>True when both jobs rip the same part of the disc, so the same content isn't queued twice.</summary>
    public bool SameContentAs(RipJob other) =>
        DvdTitle == other.DvdTitle && StartChapter == other.StartChapter && EndChapter == other.EndChapter
        && Angle == other.Angle && OwnCellsOf == other.OwnCellsOf && OrphanPgc == other.OrphanPgc;
}
