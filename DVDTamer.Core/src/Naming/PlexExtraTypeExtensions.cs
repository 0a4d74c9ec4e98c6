/*
 * Maps each extra kind to the folder name and the lower-case file suffix Plex expects, and any
 * kind not listed, Other included, falls through to "Other" or "other".
 */
namespace DVDTamer.Core.Naming;

/// <summary>Folder names and file suffixes Plex expects for each kind of extra.</summary>
public static class PlexExtraTypeExtensions
{
    /// <summary>
    /// NamingScheme.ExtrasFolderFor uses this name only when no shared extras folder is set.
    /// </summary>
    public static string FolderName(this PlexExtraType t) => t switch
    {
        PlexExtraType.BehindTheScenes => "Behind The Scenes",
        PlexExtraType.DeletedScenes => "Deleted Scenes",
        PlexExtraType.Featurettes => "Featurettes",
        PlexExtraType.Interviews => "Interviews",
        PlexExtraType.Scenes => "Scenes",
        PlexExtraType.Shorts => "Shorts",
        PlexExtraType.Trailers => "Trailers",
        _ => "Other"
    };

    public static string FileSuffix(this PlexExtraType t) => t switch
    {
        PlexExtraType.BehindTheScenes => "behindthescenes",
        PlexExtraType.DeletedScenes => "deleted",
        PlexExtraType.Featurettes => "featurette",
        PlexExtraType.Interviews => "interview",
        PlexExtraType.Scenes => "scene",
        PlexExtraType.Shorts => "short",
        PlexExtraType.Trailers => "trailer",
        _ => "other"
    };
}
