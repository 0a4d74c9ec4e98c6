/*
 * Tests how a disc's identity is guessed and how library paths are built from it.
 * DiscIdentityGuesser is checked against folder names, ISO names, volume labels and the OCR lines
 * of a menu screen. PlexPathBuilder is checked against each naming preset's scheme, and
 * NamingTemplate.SyntaxError against good and bad templates. The tests need no disc, no tools and
 * no settings collection.
 */
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Ripping;

public class NamingTests
{
    [Fact]
    public void IdentityIsGuessedFromFolderIsoNameAndVolumeLabel()
    {
        // The folder above VIDEO_TS names the disc: "S1 D2" gives season 1 and disc 2, and Source
        // records "folder name".
        var show = DiscIdentityGuesser.FromPath("/discs/Test Show S1 D2/VIDEO_TS", null);
        Assert.Equal(("Test Show", 1, 2, "folder name"), (show.Title, show.Season, show.DiscNumber, show.Source));
        // MOVIE_1999 becomes the title Movie with the year 1999, and no season is found.
        var movie = DiscIdentityGuesser.FromPath("/discs/MOVIE_1999.iso", "MOVIE_1999");
        Assert.Equal(("Movie", (int?)1999, (int?)null), (movie.Title, movie.Year, movie.Season));
        // A drive's mount point says nothing: the label names the disc.
        var label = DiscIdentityGuesser.FromPath("/media/VIDEO_TS", "TEST_SHOW_S1_D2");
        // The uppercase label TEST_SHOW_S1_D2 gives the same title, season and disc as the folder
        // case, with Source "volume label".
        Assert.Equal(("Test Show", 1, 2, "volume label"), (label.Title, label.Season, label.DiscNumber, label.Source));
        // A year at the start is a title; a name that is only a long number says nothing.
        var film = DiscIdentityGuesser.FromPath("/discs/1917/VIDEO_TS", null);
        // 1917 is kept as the title rather than read as a year, so Year stays null.
        Assert.Equal(("1917", (int?)null), (film.Title, film.Year));
        // 20041117 is only a long number, so the label TEST_SHOW names the disc instead.
        Assert.Equal("Test Show", DiscIdentityGuesser.FromPath("/discs/20041117.iso", "TEST_SHOW").Title);
    }

    [Fact]
    public void IdentityIsGuessedFromMenuHeadings()
    {
        // Boxes are x, y, width, height; the test expects MAIN MENU to be passed over, the title
        // to come from TEST SHOW in title case, and season and disc to be read from "Season One
        // Disc 2".
        var guess = DiscIdentityGuesser.FromScreen([
            new OcrLine("MAIN MENU", new PixelRect(200, 20, 300, 60)),
            new OcrLine("TEST SHOW", new PixelRect(200, 90, 300, 50)),
            new OcrLine("Season One Disc 2", new PixelRect(200, 400, 300, 20))]);
        Assert.Equal(("Test Show", 1, 2), (guess!.Title, guess.Season, guess.DiscNumber));
        // A screen whose only line is "Special Features" gives no guess at all: null, not an empty
        // identity.
        Assert.Null(DiscIdentityGuesser.FromScreen([new OcrLine("Special Features", new PixelRect(0, 0, 100, 20))]));
    }

    [Fact]
    public void LibraryPathsFollowEachNamingPreset()
    {
        // The ids show up only in the presets whose folder names carry ids; the Plex and Kodi
        // paths below leave them out.
        var show = new DiscIdentity { Kind = DiscKind.TvShow, Title = "Test Show", Year = 2001, Season = 1, TvdbId = 74101 };
        var movie = new DiscIdentity { Kind = DiscKind.Movie, Title = "Star Trek: First Contact", Year = 1996, TmdbId = 199 };
        var episode = new RipJob { Role = ContentRole.Episode, Episode = 2, EpisodeTitle = "Episode Two" };
        var extra = new RipJob { Role = ContentRole.Extra, ExtraType = PlexExtraType.Featurettes, ExtraName = "Making Of" };
        var feature = new RipJob { Role = ContentRole.Movie };
        // Each preset is applied by swapping only its Scheme into the default naming; backslashes
        // become slashes so the expected paths match on Windows too.
        string P(NamingPreset preset, DiscIdentity id, RipJob job) =>
            PlexPathBuilder.Build(id, job, LibraryNaming.Default with { Scheme = preset.Scheme }).Replace('\\', '/');

        // Plex puts the year in both the folder and the file, uses lowercase s01e02, and pads the
        // season to two digits.
        Assert.Equal("TV Shows/Test Show (2001)/Season 01/Test Show (2001) - s01e02 - Episode Two.mkv", P(NamingPresets.Plex, show, episode));
        // The colon is replaced, so "Star Trek: First Contact" becomes "Star Trek - First Contact"
        // in both the folder and the file name.
        Assert.Equal("Movies/Star Trek - First Contact (1996)/Star Trek - First Contact (1996).mkv", P(NamingPresets.Plex, movie, feature));
        // The extra goes in a folder named for its type, Featurettes, under a movie folder that
        // carries the tmdb id in braces.
        Assert.Equal("Movies/Star Trek - First Contact (1996) {tmdb-199}/Featurettes/Making Of.mkv", P(NamingPresets.PlexIds, movie, extra));
        // Jellyfin and Emby differ only in the id tag's separator, "-" against "=", and both drop
        // the year from the file name.
        Assert.Equal("TV Shows/Test Show (2001) [tvdbid-74101]/Season 01/Test Show - S01E02 - Episode Two.mkv", P(NamingPresets.Jellyfin, show, episode));
        Assert.Equal("TV Shows/Test Show (2001) [tvdbid=74101]/Season 01/Test Show - S01E02 - Episode Two.mkv", P(NamingPresets.Emby, show, episode));
        // Kodi puts this featurette in an Extras folder under the season rather than a folder
        // named for its type.
        Assert.Equal("TV Shows/Test Show (2001)/Season 01/Extras/Making Of.mkv", P(NamingPresets.Kodi, show, extra));
    }

    [Fact]
    public void ABadCustomTemplateGivesItsSyntaxError()
    {
        // The PlexIds movie-folder template is valid, so no error text comes back.
        Assert.Null(NamingTemplate.SyntaxError(NamingPresets.PlexIds.Scheme.MovieFolder));
        // A misspelt field name is quoted back in the error text.
        Assert.Contains("{Titel}", NamingTemplate.SyntaxError("{Titel} ({Year})") ?? "");
        // The stray "<" makes the template invalid; only that an error is given is checked.
        Assert.NotNull(NamingTemplate.SyntaxError("{Title} <({Year})"));
    }
}
