/*
 * Builds a catalogue of ripped media from rip jobs, then answers menu queries over it. The
 * constructor keeps jobs that have an output file and gives each main job (one with no AngleOf) a
 * unique id. Each id gets an entry with its relative path, kind, label, duration, chapters and any
 * angle files. Resolve turns a DVD title and chapter into a play or play-all action, and Fallback
 * groups the media into browsable shelves. Builder calls CellIndex before Media: LayoutOf stores
 * planned layouts on the jobs, and Media then uses those layouts to overwrite durations and
 * chapter times.
 */
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using OpenVideoMenu;
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Menus;

/// <summary>
/// Every playable thing on the disc, and the queries the rest of the menus are built from.
/// </summary>
public sealed class MediaCatalog
{
    /// <summary>
    /// In constructor order, which follows Order, so movies come before episodes, specials and the
    /// rest.
    /// </summary>
    public IReadOnlyList<CatalogMedia> Items => _items;

    readonly List<CatalogMedia> _items = [];

    public MediaCatalog(DiscMap map, DiscPlanner planner, IEnumerable<RipJob> jobs,
        string folder, Func<RipJob, string?>? fileOf = null)
    {
        _map = map;
        // By default a job's own OutputFile decides whether it is catalogued and where its path
        // points.
        fileOf ??= j => j.OutputFile;
        // Tracks ids already issued so Unique can suffix collisions, compared ordinally.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Jobs with no output file are dropped, angle jobs included, so a missing angle file can
        // break the angle run checked below.
        var media = jobs
            .Where(j => !string.IsNullOrWhiteSpace(fileOf(j)))
            .ToList();
        // Angle jobs are not catalogued on their own; they attach to their main job. OrderBy is
        // stable, so jobs of equal rank keep their input order.
        foreach (var job in media.Where(j => j.AngleOf == null).OrderBy(Order))
        {
            var id = Unique(BaseId(job), ids);
            var entry = new MediaEntry
            {
                Ref = Path.GetRelativePath(folder, fileOf(job)!).Replace('\\', '/'),
                Kind = KindOf(job),
                Label = LabelOf(job, planner),
                Duration = job.Duration > TimeSpan.Zero ? Math.Round(job.Duration.TotalSeconds, 3) : null,
                Chapters = ChaptersOf(job, planner),
            };
            // Angles belong to this job only by reference identity, not by an equal title or file.
            var angles = media
                .Where(a => ReferenceEquals(a.AngleOf, job))
                .OrderBy(a => a.Angle)
                .ToList();
            // Angles are attached only when numbered 2, 3, … with no gaps; for example angles 2
            // and 4 fail because index 1 expects 3, and the entry then gets no Angles.
            if (angles.Count > 0 && angles.Select((a, i) => a.Angle == i + 2).All(x => x))
                entry.Angles = angles
                    .Select(a => (MediaRef)Path.GetRelativePath(folder, fileOf(a)!).Replace('\\', '/'))
                    .ToList();

            _items.Add(new(id, job, entry));
        }
    }

    readonly DiscMap _map;

    /// <summary>
    /// Ranks are 0 for a movie with no Version, 1 for a versioned movie, 2 for a regular episode, 3
    /// for any non-movie special and 4 for everything else.
    /// </summary>
    static int Order(RipJob j) => (j.Role, j.SpecialEpisode.HasValue) switch
    {
        (ContentRole.Movie, _) => j.Version == null ? 0 : 1,
        (ContentRole.Episode, false) => 2, _ => j.SpecialEpisode.HasValue ? 3 : 4,
    };

    /// <summary>
    /// A special wins over the role: special 3 gives "s00e03". Episode 5 with no season gives
    /// "s01e05", and title 4 ripped from chapter 3 gives "title4-ch3".
    /// </summary>
    static string BaseId(RipJob j) => j.SpecialEpisode is { } i ? $"s00e{i:00}"
        : j.Role == ContentRole.Movie ? "feature"
        : j.Role == ContentRole.Episode ? $"s{j.Season ?? 1:00}e{j.Episode ?? 0:00}"
        : j.OrphanPgc is { } o ? $"vts{o.Vts}-pgc{o.Pgc}"
        : j.OwnCellsOf is { } ttn ? $"title{ttn}-own-cells"
        : $"title{j.DvdTitle}" + (j.IsWholeTitle ? "" : $"-ch{j.StartChapter}");

    /// <summary>
    /// Appends -2, -3, … until the id is new, so two features become "feature" and "feature-2"; the
    /// chosen id is recorded in used.
    /// </summary>
    static string Unique(string id, HashSet<string> used)
    {
        var candidate = id;
        for (var n = 2; !used.Add(candidate); n++) candidate = $"{id}-{n}";
        return candidate;
    }

    /// <summary>
    /// The role decides first. A special that is neither movie nor episode still counts as an
    /// episode, and other items are classed by extra type, with "other" as the catch-all.
    /// </summary>
    public static string KindOf(RipJob j) => j.Role switch
    {
        ContentRole.Movie => "feature",
        ContentRole.Episode => "episode",
        _ when j.SpecialEpisode is not null => "episode",
        _ => j.ExtraType switch
        {
            PlexExtraType.BehindTheScenes => "behindthescenes",
            PlexExtraType.DeletedScenes => "deleted",
            PlexExtraType.Featurettes => "featurette",
            PlexExtraType.Interviews => "interview",
            PlexExtraType.Scenes => "scene",
            PlexExtraType.Shorts => "short",
            PlexExtraType.Trailers => "trailer",
            _ => "other",
        },
    };

    /// <summary>
    /// Labels fall back in order: disc title for movies, then episode title, episode number, extra
    /// name, source label and finally the file name.
    /// </summary>
    static string LabelOf(RipJob j, DiscPlanner planner)
    {
        if (j.Role == ContentRole.Movie)
        {
            var title = string.IsNullOrWhiteSpace(planner.Identity.Title) ? "Play Movie" : planner.Identity.Title;
            return string.IsNullOrWhiteSpace(j.Version) ? title : title + " (" + j.Version + ")";
        }
        if (!string.IsNullOrWhiteSpace(j.EpisodeTitle)) return j.EpisodeTitle!;
        if (j.Role == ContentRole.Episode) return $"Episode {j.Episode}";
        if (!string.IsNullOrWhiteSpace(j.ExtraName)) return j.ExtraName!;
        if (!string.IsNullOrWhiteSpace(j.SourceLabel)) return j.SourceLabel!;
        // Uses OutputFile rather than the constructor's fileOf, falling back to RelativePath.
        return Path.GetFileNameWithoutExtension(j.OutputFile ?? j.RelativePath);
    }

    /// <summary>
    /// Chapter times rebased to the ripped stream, which begins where the title's chapter
    /// is entered; a seamless branch is chaptered at the targeted chapter.
    /// </summary>
    List<Chapter>? ChaptersOf(RipJob j, DiscPlanner planner)
    {
        // No chapters are given for an unknown title or one with fewer than two chapter starts.
        var title = _map.GetTitle(j.DvdTitle);
        if (title == null || title.ChapterStarts.Count < 2) return null;
        // An open-ended job runs to the title's last chapter; a job spanning a single chapter gets
        // no list.
        var end = j.EndChapter ?? title.ChapterCount;
        if (end - j.StartChapter < 1) return null;
        // Times are measured from the job's first chapter. With starts at 0, 300 and 600 s, a job
        // from chapter 2 gets 0 and 300.
        var origin = title.ChapterStart(j.StartChapter);
        var list = new List<Chapter>();
        for (var c = j.StartChapter; c <= end && c <= title.ChapterStarts.Count; c++)
        {
            var time = Math.Round((title.ChapterStart(c) - origin).TotalSeconds, 3);
            // Chapters that do not move forward in time, such as zero-length ones, are skipped so
            // times stay strictly increasing.
            if (list.Count > 0 && time <= list[^1].Time) continue;
            // Only targeted chapters after the first get a planner label.
            list.Add(new() { Time = time, Label = title.TargetedChapters.Contains(c) && c > 1 ? planner.LabelForTitle(title.Ttn, c) : null });
        }
        // A single surviving chapter is no chapter list at all.
        return list.Count >= 2 ? list : null;
    }

    /// <summary>The catalogued media that makes a state's final footfall, if any.</summary>
    public MenuAction? Resolve(int ttn, int chapter, TitleLanding? landing = null)
    {
        // Chapter 0 or below is treated as the first chapter.
        chapter = Math.Max(1, chapter);
        // The title itself is tried first, then its original and its other copies.
        foreach (var t in SameContent(ttn))
        {
            var items = _items.Where(i => i.Job.DvdTitle == t).ToList();
            // A whole-title rip that covers the chapter is preferred over a partial one; a null
            // EndChapter covers every later chapter.
            var hit = items.FirstOrDefault(i => i.Job.StartChapter <= chapter
                                                && chapter <= (i.Job.EndChapter ?? int.MaxValue) && i.Job.IsWholeTitle)
                      ?? items.FirstOrDefault(i => i.Job.StartChapter <= chapter
                                                   && chapter <= (i.Job.EndChapter ?? int.MaxValue));
            if (hit is not null)
            {
                var branches = items.Where(i => !i.Job.IsWholeTitle).OrderBy(i => i.Job.StartChapter).ToList();
                // When chapter 1 lands on a partial rip and several branches begin at or before
                // chapter 1, every branch plays in start order.
                if (chapter == 1 && !hit.Job.IsWholeTitle && branches.Count > 1 && branches[0].Job.StartChapter <= 1)
                    return PlayAll(branches);
                // Rebases the disc chapter onto the rip: chapter 5 in a rip starting at chapter 3
                // is chapter 3 of the medium. Chapter 1 becomes null, meaning play from the start.
                var at = chapter - hit.Job.StartChapter + 1;
                return new PlayAction { Media = hit.Id, Chapter = at > 1 ? at : null };
            }
        }
        // A title with no catalogued rip of its own can still map to a play-all when the episodes
        // together match its length.
        if (chapter == 1 && _map.GetTitle(ttn) is { } title && EpisodesPlayedAllBy(title) is { Count: > 1 } all)
            return PlayAll(all);
        return null;
    }

    /// <summary>A play-all over the given catalogued media, in order.</summary>
    static PlayAllAction PlayAll(IEnumerable<CatalogMedia> items) => new()
    {
        Items = [.. items.Select(i => new PlayItem { Media = i.Id })],
    };

    /// <summary>Titles whose media is the same — the same title, or a cell-identical copy of it.</summary>
    IEnumerable<int> SameContent(int ttn)
    {
        // Yields the title, then its original if it is a copy, then other copies of that same
        // original (or of this title), leaving out the title itself.
        yield return ttn;
        var original = _map.GetTitle(ttn)?.DuplicateOf;
        if (original is { } o)
            yield return o;
        foreach (var t in _map.Titles.Where(x => x.DuplicateOf == (original ?? ttn) && x.Ttn != ttn))
            yield return t.Ttn;
    }

    /// <summary>The disc's episodes, in order.</summary>
    public IEnumerable<CatalogMedia> Episodes() => _items
        .Where(i => i.Job.Role == ContentRole.Episode && i.Job.SpecialEpisode is null)
        .OrderBy(i => i.Job.Season ?? 0).ThenBy(i => i.Job.Episode ?? 0);

    /// <summary>
    /// A media-only set-top skeleton for the disc — the shape OpenVideoMenu's own writer
    /// emits, so DVD Tamer does not maintain a path that drifts from the library's.
    /// </summary>
    public static MenuManifestBuilder Builder(DvdDisc disc, DiscMap map, DiscPlanner planner,
        MediaCatalog catalog, MenuExportLevel level, bool keepsDiscTracks)
    {
        // Only ids that are present go into the dictionary.
        var identity = planner.Identity;
        var ids = new Dictionary<string, string>();
        if (identity.TmdbId is { } tmdb) ids["tmdb"] = tmdb.ToString();
        if (identity.TvdbId is { } tvdb) ids["tvdb"] = tvdb.ToString();
        // Must run before Media() below, because planning layouts here fills job.Layout, which
        // Media then reads.
        var cells = catalog.CellIndex(disc);
        // Still menus need the Still level; transitions and the disc's track choices need Full,
        // and track choices also need keepsDiscTracks.
        return new(disc, map, catalog.Media(), cells, new()
        {
            Title = identity.Title, Year = identity.Year,
            Season = identity.Kind == DiscKind.TvShow ? identity.Season : null,
            Volume = identity.Kind == DiscKind.TvShow ? identity.DiscNumber : null, Ids = ids,
            Generator = Generator,
            MenuHeading = node => planner.LabelsFor(node)?.Headings
                .Select(h => DiscPlanner.CleanLabel(h.Text))
                .FirstOrDefault(h => h.Count(char.IsLetter) >= 3),
            ButtonLabel = (node, number) => planner.LabelsFor(node) is { } labels && labels.For(number) is { } raw
                ? DiscPlanner.CleanLabel(raw, labels) : null,
            RoleOf = catalog.RoleOf,
            Fallback = catalog.Fallback,
            Menus = level >= MenuExportLevel.Still,
            TrackChoices = keepsDiscTracks && level >= MenuExportLevel.Full,
            Transitions = level >= MenuExportLevel.Full,
        });
    }

    /// <summary>
    /// Changes the shared entries in place, so each call reapplies the current layouts.
    /// </summary>
    public Dictionary<string, MediaEntry> Media()
    {
        // Where the rip's cell layout is known, its duration and chapter times replace the title's.
        foreach (var item in _items)
        {
            if (item.Job.AngleOf != null) continue;
            var layout = item.Job.Layout;
            // A job with no layout, or an empty one, keeps the title-derived duration and
            // chapters.
            if (layout is not { Layout.Count: > 0 }) continue;
            item.Entry.Duration = Math.Round(layout.Duration.TotalSeconds, 3);
            // Chapter times are replaced only when the counts match; otherwise the title's rebased
            // times stay.
            if (item.Entry.Chapters is { } chapters && chapters.Count == layout.Chapters.Count)
                for (var c = 0; c < chapters.Count; c++)
                    chapters[c].Time = Math.Round(layout.Chapters[c].TotalSeconds, 3);
        }
        return _items.ToDictionary(i => i.Id, i => i.Entry);
    }

    /// <summary>The content role of a catalogued medium.</summary>
    public MediaRole? RoleOf(string id) => _items.FirstOrDefault(i => i.Id == id)?.Job.Role switch
    {
        ContentRole.Movie => MediaRole.Feature,
        ContentRole.Episode => MediaRole.Episode,
        ContentRole.Extra => MediaRole.Extra,
        _ => null,
    };

    /// <summary>How DVD Tamer announces itself inside the image.</summary>
    public static string Generator =>
        "DVD Tamer " + typeof(MediaCatalog).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// The browsable shelf of the ripped files, grouped by their role.
    /// </summary>
    public List<FallbackGroup> Fallback()
    {
        // An item with no label is shown by its id.
        static FallbackItem Item(CatalogMedia m) => new()
        {
            Label = m.Entry.Label ?? m.Id,
            Action = new PlayAction { Media = m.Id },
        };
        // A medium is concealed if it came from a hidden button or its title is orphaned or
        // hidden.
        bool Concealed(CatalogMedia m) => m.Job.FromHiddenButton
            || _map.GetTitle(m.Job.DvdTitle)?.Reach is Reachability.Orphaned or Reachability.Hidden;
        // Only extras are ever shelved as hidden; concealed movies and episodes are still listed
        // normally.
        bool Surfaced(CatalogMedia m) => !Concealed(m) || m.Job.Role != ContentRole.Extra;
        var groups = new List<FallbackGroup>();
        var hidden = new List<FallbackItem>();

        // Own-cells copies are left out; extras behind a hidden button or an unreachable
        // title are shelved under hidden features.
        var listed = _items.Where(m => m.Job.OwnCellsOf is null).ToList();
        var surfaced = listed.Where(Surfaced).ToList();
        foreach (var m in listed.Except(surfaced))
            hidden.Add(Item(m));

        var movies = surfaced.Where(m => m.Job.Role == ContentRole.Movie).ToList();
        if (movies.Count > 0)
            groups.Add(new() { Label = "Movie", Items = [.. movies.Select(Item)] });

        // Keeps the episode order from Episodes() while limiting it to surfaced media.
        var episodes = Episodes().Where(surfaced.Contains).ToList();
        if (episodes.Count > 0)
        {
            var items = new List<FallbackItem>();
            // Play All is offered only when there are at least two episodes.
            if (episodes.Count > 1)
                items.Add(new()
                {
                    Label = "Play All",
                    Action = PlayAll(episodes),
                });
            // Numbered episodes read like "3. Pilot"; unnumbered ones use the label or the id.
            items.AddRange(episodes.Select(e => new FallbackItem
            {
                Label = e.Job.Episode is { } n ? $"{n}. {e.Entry.Label}" : e.Entry.Label ?? e.Id,
                Action = new PlayAction { Media = e.Id },
            }));
            groups.Add(new() { Label = "Episodes", Items = items });
        }

        // Specials are listed apart from the extras group below, which excludes them.
        var specials = surfaced.Where(m => (m.Job.Role == ContentRole.Episode || m.Job.Role == ContentRole.Extra)
                                            && m.Job.SpecialEpisode is not null).ToList();
        if (specials.Count > 0)
            groups.Add(new() { Label = "Specials", Items = [.. specials.Select(Item)] });

        var extras = surfaced.Where(m => m.Job.Role == ContentRole.Extra
                                          && m.Job.SpecialEpisode is null).ToList();
        if (extras.Count > 0)
            groups.Add(new() { Label = "Extras", Items = [.. extras.Select(Item)] });

        if (hidden.Count > 0)
            groups.Add(new() { Label = "Hidden features", Hidden = groups.Count > 0 ? true : null, Items = hidden });

        return groups;
    }

    /// <summary>
    /// The disc's episodes, in order, when their running times sum to the title's own playtime
    /// within a minute or 3%; otherwise none.
    /// </summary>
    List<CatalogMedia>? EpisodesPlayedAllBy(DvdTitleInfo title)
    {
        var episodes = Episodes().ToList();
        if (episodes.Count < 2) return null;
        var total = episodes.Sum(e => e.Job.Duration.TotalSeconds);
        // The tolerance is a minute or 3%, whichever is larger: episodes of 1300 s each total 2600
        // s, the tolerance is 78 s, and a 2660 s title matches.
        var tolerance = Math.Max(60, total * .03);
        return Math.Abs(total - title.Duration.TotalSeconds) <= tolerance ? episodes : null;
    }

    /// <summary>
    /// Where each medium's cells lie on the disc; a medium whose layout is not yet known
    /// gets one planned from its title.
    /// </summary>
    public CellMediaIndex CellIndex(DvdDisc disc) => new(_items.Select((i, n) =>
        FromLayout(i.Id, n, LayoutOf(disc, i.Job))));

    DvdTitleStream? LayoutOf(DvdDisc disc, RipJob job)
    {
        // A layout already known or planned earlier is reused.
        if (job.Layout is { } known) return known;
        // An orphan PGC has no title entry, so a minimal one is built from its VTS and PGC alone.
        var title = job.OrphanPgc is { } orphan
            ? new DvdTitleInfo { Ttn = 0, Vtsn = orphan.Vts, VtsTtn = 0, Pgcns = [orphan.Pgc] }
            : _map.GetTitle(job.DvdTitle);
        if (title == null) return null;
        try
        {
            // A successful plan is stored on the job, where Media() later reads it.
            return job.Layout = DvdTitleReader.Plan(disc, title, job.StartChapter, job.EndChapter);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException)
        {
            // A failed plan is not stored, so the next call tries again; the medium's cells are
            // then left empty.
            return null;
        }
    }

    static MediaCells FromLayout(string id, int order, DvdTitleStream? s)
    {
        // With no layout, the result has VTS 0, zero duration and no chapter times.
        var cells = new MediaCells
        {
            Id = id, Order = order, Vtsn = s?.Vtsn ?? 0,
            Duration = s is { Layout.Count: > 0 } ? Math.Round(s.Duration.TotalSeconds, 3) : 0,
            ChapterTimes = [.. s?.Chapters.Select(c => Math.Round(c.TotalSeconds, 3)) ?? []],
        };
        if (s is { Layout.Count: > 0 })
        {
            // Cells and Starts are filled in the same layout order, so they stay parallel by
            // index.
            cells.Cells.AddRange(s.Layout.Select(c => (c.FirstSector, c.LastSector)));
            cells.Starts.AddRange(s.Layout.Select(c => Math.Round(c.Start.TotalSeconds, 3)));
        }
        return cells;
    }
}
