/*
 * Checks metadata lookup against the catalogue providers and the planner that uses them. It covers
 * TVmaze answering without a key and the keyed TMDB and TVDB clients. It also covers DiscPlanner's
 * refresh, which fills the disc identity from a match, keeps a locked title on a miss, and returns
 * to the disc's own guess once a picked match is cleared. The class shares its xunit collection
 * with OcrTests, so tests in the two classes never run at the same time.
 */
using DVDTamer.Core.Naming;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

[Collection("Stand-in services")]
public class LookupTests
{
    [Fact]
    public async Task TvmazeFindsTheShowAndItsSeasonWithoutAKey()
    {
        // Configured for a TV show must hold exactly one provider named TVmaze; Assert.Single with
        // a predicate fails on none and on two.
        var providers = MetadataProviders.Configured(DiscKind.TvShow);
        var tvmaze = Assert.Single(providers, p => p.Name == "TVmaze");
        // No year is passed here, unlike the movie search below, which passes 2000; only the first
        // hit is used.
        var hit = (await tvmaze.SearchAsync("Test Show", DiscKind.TvShow, null))[0];
        Assert.Equal(("Test Show", (int?)2001), (hit.Name, hit.Year));
        var season = await tvmaze.GetSeasonAsync(hit.Id, 1);
        // Take(3) compares just the first three episodes, so a season with more entries still
        // passes.
        Assert.Equal(["Episode One", "Episode Two", "Episode Three"], season.Take(3).Select(e => e.Name));
    }

    [Fact]
    public async Task KeyedCataloguesAnswerThroughTheirClients()
    {
        // Built directly from a key string rather than picked from MetadataProviders.Configured.
        var tmdb = new TmdbProvider("standin-key");
        var film = (await tmdb.SearchAsync("Billy Elliot", DiscKind.Movie, 2000))[0];
        // The runtime lookup takes the search hit's Id and is expected to answer 110 minutes.
        Assert.Equal(TimeSpan.FromMinutes(110), await tmdb.GetRuntimeAsync(film.Id));
        var tvdb = new TvdbProvider("standin-key");
        var show = (await tvdb.SearchAsync("Test Show", DiscKind.TvShow, null))[0];
        // Index 1 is expected to be the second episode, so the season list must come back in
        // episode order.
        Assert.Equal("Episode Two", (await tvdb.GetSeasonAsync(show.Id, 1))[1].Name);
    }

    [Fact]
    public async Task RefreshFillsTitleYearAndEpisodeNamesAndAMissLeavesTheIdentity()
    {
        // The disc is opened once, and both planners below are built from their own fresh maps of
        // it.
        using var disc = new DvdDisc(TestDisc.Root);
        var planner = DiscPlanner.Create(DiscMapBuilder.Build(disc));
        // Before any lookup, the disc alone already gives a TV show called Test Show, season 1.
        Assert.Equal((DiscKind.TvShow, "Test Show", (int?)1), (planner.Identity.Kind, planner.Identity.Title, planner.Identity.Season));
        await planner.RefreshMetadataAsync(MetadataProviders.Configured(DiscKind.TvShow));
        // The year 2001 is not asserted before the refresh, so it shows that the refresh took the
        // catalogue match.
        Assert.Equal((int?)2001, planner.Identity.Year);
        Assert.Equal("Episode Three", planner.SeasonEpisodes.Single(e => e.Number == 3).Name);

        // A second planner over a new map, so the first planner's refreshed identity does not
        // carry over.
        var other = DiscPlanner.Create(DiscMapBuilder.Build(disc));
        other.Identity.Title = "Nothing Like It";
        // With the title locked, a miss returns a message starting "No show named", and the typed
        // title and the null year stay as they were.
        other.TitleLocked = true;
        var message = await other.RefreshMetadataAsync(MetadataProviders.Configured(DiscKind.TvShow));
        Assert.StartsWith("No show named", message);
        Assert.Equal(("Nothing Like It", (int?)null), (other.Identity.Title, other.Identity.Year));
    }

    [Fact]
    public async Task AutomaticAfterAPickedMatchGoesBackToTheDiscsOwnTitleAndYear()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var planner = DiscPlanner.Create(DiscMapBuilder.Build(disc));
        var providers = MetadataProviders.Configured(DiscKind.TvShow);
        await planner.RefreshMetadataAsync(providers);
        // SearchAsync is static and wraps each catalogue entry in .Hit; choosing the first West
        // Wing hit overrides the disc's own identity on the next refresh.
        planner.ChooseMatch((await DiscPlanner.SearchAsync(providers, "West Wing", DiscKind.TvShow))[0].Hit);
        await planner.RefreshMetadataAsync(providers);
        Assert.Equal(("The West Wing", (int?)1999), (planner.Identity.Title, planner.Identity.Year));
        // Clearing the choice and refreshing again must restore the disc's title, year and
        // automatic match, and Source must no longer mention the user's pick.
        planner.ClearMatchChoice();
        await planner.RefreshMetadataAsync(providers);
        Assert.Equal(("Test Show", (int?)2001, "Test Show"), (planner.Identity.Title, planner.Identity.Year, planner.Match?.Name));
        Assert.DoesNotContain("your choice", planner.Identity.Source);
    }
}
