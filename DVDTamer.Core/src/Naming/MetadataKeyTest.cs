namespace DVDTamer.Core.Naming;

/// <summary>
/// The Preferences "Test" buttons: asks each catalogue once with the key built into this build,
/// so a broken or expired key shows up before a disc goes unnamed.
/// </summary>
public static class MetadataKeyTest
{
    /// <summary>Logs in to TheTVDB and runs one search.</summary>
    public static async Task<(bool ok, string message)> TvdbAsync()
    {
        if (MetadataProviders.TvdbKey is not { } key) return (false, "No TheTVDB key is built into this build.");
        try
        {
            await new TvdbProvider(key).SearchAsync("Doctor Who", DiscKind.TvShow, null);
            return (true, "TheTVDB answered: the key works.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            return (false, "TheTVDB: " + e.Message);
        }
    }

    /// <summary>Runs one TMDb film search.</summary>
    public static async Task<(bool ok, string message)> TmdbAsync()
    {
        if (MetadataProviders.TmdbKey is not { } key) return (false, "No TMDb key is built into this build.");
        try
        {
            await new TmdbClient(key).SearchMovieAsync("Casablanca", null);
            return (true, "TMDb answered: the key works.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return (false, "TMDb: " + e.Message);
        }
    }
}
