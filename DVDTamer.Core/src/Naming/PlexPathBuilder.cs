using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DVDTamer.Core.Ripping;

namespace DVDTamer.Core.Naming;

/// <summary>
/// Builds the destination folder and file name for each rip part under the
/// user's media server layout, a <see cref="NamingScheme"/> that defaults to
/// Plex's TV Shows and Movies layout (support.plex.tv/…/naming-and-organizing-your-media-files).
/// Also resolves filename collisions.
/// </summary>
public static class PlexPathBuilder
{
    /// <summary>
    /// The job's path under the scheme, relative to the folder that holds the
    /// user's TV shows / movies library folders.
    /// </summary>
    public static string Build(DiscIdentity id, RipJob job, LibraryNaming? naming = null)
    {
        // The default scheme comes from LibraryNaming. Blank fields fall back to Plex's template
        // below.
        naming ??= LibraryNaming.Default;
        var scheme = naming.Scheme;
        var fallback = NamingPresets.Plex.Scheme;
        string Name(string template, string plex, NamingValues v)
            => NamingTemplate.Render(string.IsNullOrWhiteSpace(template) ? plex : template, v);

        // A blank title renders as "Unknown", so Title is never the missing token.
        string title = string.IsNullOrWhiteSpace(id.Title) ? "Unknown" : id.Title;
        var baseValues = new NamingValues(title, Year: id.Year, TmdbId: id.TmdbId, TvdbId: id.TvdbId);

        if (id.Kind == DiscKind.Movie)
        {
            // Movie folder inside the movies library folder
            string movieDir = Path.Combine(
                TextTools.SafeFileName(naming.MoviesFolder, "Movies"),
                Name(scheme.MovieFolder, fallback.MovieFolder, baseValues));

            // Anything not the feature is treated as a movie extra, filed in the extras folder for
            // its type.
            if (job.Role != ContentRole.Movie)
                return Path.Combine(
                    movieDir,
                    scheme.ExtrasFolderFor(job.ExtraType),
                    ExtraFile(job));

            // For example, part 2 of a "Director's Cut" gives "Title (Year) - pt2 - Director's
            // Cut.mkv".
            return Path.Combine(movieDir,
                Name(scheme.MovieFile, fallback.MovieFile, baseValues)
                + (job.Part is { } p ? $" - pt{p}" : "")
                + (string.IsNullOrWhiteSpace(job.Version) ? "" : $" - {TextTools.SafeFileName(job.Version!.Trim(), "Untitled")}")
                + ".mkv");
        }

        // The job's own season wins over the disc's
        int season = job.Season ?? id.Season ?? 1;
        string showDir = Path.Combine(TextTools.SafeFileName(naming.TvFolder, "TV Shows"),
            Name(scheme.ShowFolder, fallback.ShowFolder, baseValues));

        string SeasonDir(int s) => Path.Combine(showDir,
            Name(scheme.SeasonFolder, fallback.SeasonFolder, baseValues with { Season = s }));

        if (job.SpecialEpisode is { } special)
        {
            // A special always goes to season 0, whatever season the job or disc carries.
            var values = baseValues with { Season = 0, Episode = special, EpisodeTitle = job.EpisodeTitle };
            return Path.Combine(SeasonDir(0), Name(scheme.EpisodeFile, fallback.EpisodeFile, values) + ".mkv");
        }

        if (job.Role == ContentRole.Episode)
        {
            var values = baseValues with
            {
                Season = season,
                Episode = job.Episode ?? 1,
                EpisodeEnd = job.EpisodeEnd,
                EpisodeTitle = job.EpisodeTitle,
            };
            return Path.Combine(SeasonDir(season),
                Name(scheme.EpisodeFile, fallback.EpisodeFile, values) + ".mkv");
        }

        // Per-title extra, or a show-level one (which joins the
        // show's own extras folder)
        return Path.Combine(
            job.ShowLevelExtra ? showDir : SeasonDir(season),
            scheme.ExtrasFolderFor(job.ExtraType),
            ExtraFile(job));
    }

    private static string ExtraFile(RipJob job)
        => TextTools.SafeFileName(
            !string.IsNullOrWhiteSpace(job.ExtraName) ? job.ExtraName!
            : !string.IsNullOrWhiteSpace(job.SourceLabel) ? job.SourceLabel!
            : $"Title {job.DvdTitle}" + (job.IsWholeTitle ? "" : " " + job.ChapterText),
            "Untitled") + ".mkv";

    /// <summary>
    /// Flattens every job's path to its file name. Extras that are not
    /// specials keep their type folder on TV discs or when the scheme uses a
    /// single extras folder; the other extras get their type as a file-name
    /// suffix instead, after duplicates are resolved.
    /// </summary>
    public static void Flatten(IEnumerable<RipJob> jobs, DiscKind kind, NamingScheme? scheme = null)
    {
        scheme ??= NamingPresets.Plex.Scheme;
        var all = jobs.ToList();
        var wholeTitleExtras = new List<RipJob>();
        foreach (var job in all)
        {
            string file = Path.GetFileName(job.RelativePath);
            if (job.Role != ContentRole.Extra || job.SpecialEpisode != null)
            {
                job.RelativePath = file;
                continue;
            }
            // These keep their folder, so their names only need to be unique within it.
            if (kind == DiscKind.TvShow || scheme.SingleExtrasFolder)
                job.RelativePath = Path.Combine(scheme.ExtrasFolderFor(job.ExtraType), file);
            else
            {
                wholeTitleExtras.Add(job);
                job.RelativePath = file;
            }
        }
        // Duplicates are resolved before the type suffix is added. Two "Trailer.mkv" extras become
        // "Trailer.mkv" and "Trailer (2).mkv" first, then each gets its own suffix.
        Deduplicate(all);

        foreach (var job in wholeTitleExtras)
        {
            string ext = Path.GetExtension(job.RelativePath);
            job.RelativePath = Path.GetFileNameWithoutExtension(job.RelativePath)
                + "-" + job.ExtraType.FileSuffix() + ext;
        }
    }

    /// <summary>Suffixes " (2)", " (3)"… on any path that repeats an earlier one (ignoring case).</summary>
    public static void Deduplicate(IEnumerable<RipJob> jobs)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            string p = job.RelativePath;
            // The first occurrence keeps its path. Later duplicates are compared against every
            // path already issued, renamed ones included.
            if (seen.Add(p)) continue;
            string? dir = Path.GetDirectoryName(p);
            string stem = Path.GetFileNameWithoutExtension(p);
            string ext = Path.GetExtension(p);
            int n = 2;
            string c;
            while (!seen.Add(c = Path.Combine(dir ?? "", $"{stem} ({n}){ext}"))) n++;
            job.RelativePath = c;
        }
    }
}
