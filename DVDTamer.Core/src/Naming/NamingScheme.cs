namespace DVDTamer.Core.Naming;

/// <summary>
/// A complete library naming convention: one template per path component, plus the extras
/// folders. Placeholders are written in braces, such as <c>{Title}</c> or <c>{Season:00}</c>;
/// a section written as <c>&lt;...&gt;</c> is left out when it holds no data.
///
/// Defaults follow the Plex convention.
/// </summary>
public sealed class NamingScheme
{
    public string MovieFolder { get; set; } = "{Title}< ({Year})>";
    public string MovieFile { get; set; } = "{Title}< ({Year})>";
    public string ShowFolder { get; set; } = "{Title}< ({Year})>";
    public string SeasonFolder { get; set; } = "Season {Season:00}";

    /// <summary>
    /// One file per episode, such as <c>Show (2001) - s01e01 - Pilot</c>. When a title holds several
    /// episodes, the end number is added as a range: <c>s01e01-e03</c>.
    /// </summary>
    public string EpisodeFile { get; set; } = "{Title}< ({Year})> - s{Season:00}e{Episode:00}<-e{EpisodeEnd:00}>< - {EpisodeTitle}>";

    /// <summary>
    /// Empty or whitespace means one folder per extra kind; any other text names a single shared
    /// folder.
    /// </summary>
    public string ExtrasFolder { get; set; } = "";

    /// <summary>
    /// The folder for extras of the Other kind when extras are filed one folder per kind.
    /// </summary>
    public string OtherExtrasFolder { get; set; } = "Other";

    /// <summary>
    /// A shallow copy is enough because every member is a string.
    /// </summary>
    public NamingScheme Clone() => (NamingScheme)MemberwiseClone();

    /// <summary>
    /// Compares every template by exact, case-sensitive text; add any new template property here
    /// too.
    /// </summary>
    public bool SameAs(NamingScheme o) =>
        MovieFolder == o.MovieFolder && MovieFile == o.MovieFile &&
        ShowFolder == o.ShowFolder && SeasonFolder == o.SeasonFolder &&
        EpisodeFile == o.EpisodeFile && ExtrasFolder == o.ExtrasFolder &&
        OtherExtrasFolder == o.OtherExtrasFolder;

    /// <summary>
    /// The folder one extra lands in. With no <see cref="ExtrasFolder"/> each kind of extra gets its
    /// own folder; otherwise <see cref="ExtrasFolder"/> names one shared folder for every extra.
    /// </summary>
    public string ExtrasFolderFor(PlexExtraType t) => string.IsNullOrWhiteSpace(ExtrasFolder)
        ? (t == PlexExtraType.Other && !string.IsNullOrWhiteSpace(OtherExtrasFolder)
            ? TextTools.SafeFileName(OtherExtrasFolder.Trim(), "Other")
            : t.FolderName())
        : TextTools.SafeFileName(ExtrasFolder.Trim(), "Extras");

    /// <summary>A single folder, rather than one per extra category.</summary>
    public bool SingleExtrasFolder => !string.IsNullOrWhiteSpace(ExtrasFolder);
}
