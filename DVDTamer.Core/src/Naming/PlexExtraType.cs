/*
 * Names Plex's special-feature categories, ending with a catch-all Other value.
 */
namespace DVDTamer.Core.Naming;

/// <summary>Plex's special-feature categories.</summary>
public enum PlexExtraType
{
    BehindTheScenes, DeletedScenes, Featurettes, Interviews, Scenes, Shorts, Trailers, Other
}
