namespace DVDTamer.Core.Naming;

/// <summary>
/// Where movies and TV shows go inside the library root, and the naming scheme used there.
/// </summary>
public sealed record LibraryNaming(string MoviesFolder, string TvFolder, NamingScheme Scheme)
{
    /// <summary>
    /// Built once from the Plex preset's scheme, so that scheme instance is shared by everything
    /// using the default.
    /// </summary>
    public static LibraryNaming Default { get; } = new("Movies", "TV Shows", NamingPresets.Plex.Scheme);
}
