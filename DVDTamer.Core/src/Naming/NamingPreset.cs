using System.Collections.Generic;
using System.Linq;

namespace DVDTamer.Core.Naming;

/// <summary>
/// A named naming layout: its stored id, its display name and description,
/// and the scheme it writes.
/// </summary>
/// <param name="Id">Stored in the preferences; simply "custom" for hand-written layouts.</param>
public sealed record NamingPreset(string Id, string Name, string Description, NamingScheme Scheme);

/// <summary>Scheme resolution for the stored preferences: a preset id wins, "custom" defers to the stored scheme.</summary>
public static class NamingPresets
{
    /// <summary>
    /// Compared ordinally, so only the exact lower-case "custom" selects the stored scheme.
    /// "custom" with a null scheme matches no preset and falls back to Plex.
    /// </summary>
    public const string CustomId = "custom";

    /// <summary>The scheme to use, given a preset id and the stored custom scheme; an unknown id falls back to Plex's.</summary>
    public static NamingScheme Resolve(string presetId, NamingScheme custom)
        => presetId == CustomId && custom is not null
            ? custom
            : (All.FirstOrDefault(p => p.Id == presetId) ?? Plex).Scheme;

    /// <summary>The preset an existing scheme writes verbatim, or null for a hand-written one.</summary>
    public static NamingPreset? Matching(NamingScheme s)
        => All.FirstOrDefault(p => p.Scheme.SameAs(s));

    /// <summary>
    /// Plex's documented layout (support.plex.tv/…/naming-and-organizing-your-media-files):
    /// the scheme's defaults, written out.
    /// </summary>
    public static NamingPreset Plex { get; } = new(
        "plex", "Plex",
        "Plex's documented layout: Movies/Title (Year), TV Shows/Show (Year)/Season 01/Show (Year) - s01e05 - Name.",
        new NamingScheme());

    /// <summary>
    /// Plex with the catalogue IDs in the folder names: {tmdb-…} on movie
    /// folders and {tvdb-…} on show folders. Like every ID, left out when the
    /// lookup found none.
    /// </summary>
    public static NamingPreset PlexIds { get; } = new(
        "plex-ids", "Plex, with catalogue IDs",
        "Plex's layout plus {tmdb-…} on movie folders and {tvdb-…} on show folders, so Plex can't pick the wrong match. The ID is added only when the lookup found one.",
        new NamingScheme
        {
            MovieFolder = "{Title}< ({Year})>< {{tmdb-{TmdbId}}}>",
            ShowFolder = "{Title}< ({Year})>< {{tvdb-{TvdbId}}}>",
        });

    /// <summary>
    /// Jellyfin's naming: Title (Year) [tmdbid-…] / [tvdbid-…] folders, and
    /// Show - S01E05 - Name file names.
    /// </summary>
    public static NamingPreset Jellyfin { get; } = new(
        "jellyfin", "Jellyfin",
        "Jellyfin's layout: Title (Year) [tmdbid-…] folders, Show S01E05 - Name files, extras in type folders.",
        new NamingScheme
        {
            MovieFolder = "{Title}< ({Year})>< [tmdbid-{TmdbId}]>",
            ShowFolder = "{Title}< ({Year})>< [tvdbid-{TvdbId}]>",
            EpisodeFile = "{Title} - S{Season:00}E{Episode:00}<-E{EpisodeEnd:00}>< - {EpisodeTitle}>",
        });

    /// <summary>
    /// Emby's naming: Title (Year) [tmdbid=…] / [tvdbid=…] folders and
    /// Jellyfin-style S01E05 files, extras in type folders; the untyped
    /// extras go to an Extras folder.
    /// </summary>
    public static NamingPreset Emby { get; } = new(
        "emby", "Emby",
        "Emby's layout: Title (Year) [tmdbid=…] folders, Show S01E05 - Name files, extras in type folders (untyped ones in Extras).",
        new NamingScheme
        {
            MovieFolder = "{Title}< ({Year})>< [tmdbid={TmdbId}]>",
            ShowFolder = "{Title}< ({Year})>< [tvdbid={TvdbId}]>",
            EpisodeFile = "{Title} - S{Season:00}E{Episode:00}<-E{EpisodeEnd:00}>< - {EpisodeTitle}>",
            OtherExtrasFolder = "Extras",
        });

    /// <summary>
    /// Kodi's naming (20+): Title (Year) movie folders, Show S01E05 - Name
    /// episode files, and every extra in one Extras folder.
    /// </summary>
    public static NamingPreset Kodi { get; } = new(
        "kodi", "Kodi",
        "Kodi's layout: Title (Year) folders, Show S01E05 - Name files, every extra in one Extras folder (Kodi 20+).",
        new NamingScheme
        {
            EpisodeFile = "{Title} S{Season:00}E{Episode:00}<-E{EpisodeEnd:00}>< - {EpisodeTitle}>",
            ExtrasFolder = "Extras",
        });

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below the presets it names
    /// or it would hold nulls. Order matters too: Matching returns the first preset whose scheme is
    /// the same, so Plex wins any tie.
    /// </summary>
    public static IReadOnlyList<NamingPreset> All { get; } = new[] { Plex, PlexIds, Jellyfin, Emby, Kodi };
}
