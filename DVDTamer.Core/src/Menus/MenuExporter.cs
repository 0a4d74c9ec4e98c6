using OpenVideoMenu;
using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;

namespace DVDTamer.Core.Menus;

/// <summary>Builds the menu bundle beside this disc's ripped files from what's on disk.</summary>
public static class MenuExporter
{
    private static readonly string[] KnownSubfolders =
    {
        "Behind The Scenes", "Deleted Scenes", "Featurettes", "Interviews", "Scenes",
        "Shorts", "Trailers", "Other", "Extras",
    };

    public static async Task<MenuExportResult> ExportAsync(
        DvdDisc disc, DiscMap map, DiscPlanner planner, IReadOnlyList<RipJob> jobs,
        string outputRoot, MenuExportLevel level, bool keepsDiscTracks,
        IProgress<string>? progress = null, CancellationToken ct = default,
        bool requireFiles = true)
    {
        var notes = new List<string>();
        // When requireFiles is false, a job counts even if its file isn't on disk yet.
        var done = jobs.Where(j =>
            j.Status == RipJobStatus.Done && !string.IsNullOrWhiteSpace(j.OutputFile)
            && (!requireFiles || File.Exists(j.OutputFile))).ToList();
        // At level Off the notes are returned empty. When there are no finished files, a single
        // note says so.
        if (level == MenuExportLevel.Off || done.Count == 0)
            return new MenuExportResult(null, level, 0, 0,
                done.Count == 0 && level != MenuExportLevel.Off
                    ? new[] { "No finished files to make a menu for." } : notes);

        // FIRST, before anything is cut or encoded: every title set the menu will be built
        // from must still read as video off the same source the discs were ripped off.
        EnsureReadable(disc, map, done, reads_menus: level >= MenuExportLevel.Still);

        string? ffmpeg = null;
        if (MenuExportLevels.NeedsFfmpeg(level))
        {
            ffmpeg = EncoderLocator.FindFfmpeg();
            if (ffmpeg == null)
            {
                notes.Add("ffmpeg isn't installed, so the menu is a plain list (Basic). "
                          + "Install ffmpeg for the disc's own menus.");
                // The level is lowered here so that later steps never use a missing ffmpeg.
                level = MenuExportLevel.Basic;
            }
        }

        // The folder that holds the episode files.
        var dir = BundleFolder(done.Select(j => j.OutputFile!), outputRoot);
        // The bundle always sits in the same folder the bundle-folder rule picks, with a .ovmz
        // extension.
        var dest = Path.Combine(dir, BundleName(planner.Identity) + ".ovmz");

        if (level >= MenuExportLevel.Still && ffmpeg != null)
        {
            // The clips the menus play that no rip covers are cut first, found on a throwaway
            // catalog, so the catalog built below can look them up.
            var plan = MediaCatalog.Builder(disc, map, planner,
                new MediaCatalog(map, planner, done, dir), MenuExportLevel.Still,
                keepsDiscTracks: false).Compiler;
            if (plan.UnrippedOrphans.Count > 0)
            {
                progress?.Report("Cutting the clips the menus play");
                done.AddRange(await OrphanClips.ExtractAsync(
                    disc, ffmpeg, plan.UnrippedOrphans, dir, notes, ct, discNumber: planner.Identity.DiscNumber));
            }

            // The near-duplicate titles' own scenes are cut the same way.
            if (map.Titles.Any(t => t.IsNearDuplicate))
            {
                progress?.Report("Cutting the scenes only another version of a title plays");
                done.AddRange(await OrphanClips.ExtractOwnCellsAsync(
                    disc, map, ffmpeg, done, dir, notes, ct, discNumber: planner.Identity.DiscNumber));
            }
        }

        // This is built after the cut clips were added to done, so their files are in this
        // catalog.
        var catalog = new MediaCatalog(map, planner, done, dir);

        // This short-circuits. The probe only runs at Full, and when ffmpeg wasn't found the level
        // was already lowered to Basic, so the null-forgiven ffmpeg is not reached that way.
        bool keeps = keepsDiscTracks
            || (level >= MenuExportLevel.Full
                && await EncodedFilesKeepDiscTracksAsync(disc, map, done, ffmpeg!, notes, ct));

        var builder = MediaCatalog.Builder(disc, map, planner, catalog, level, keeps);

        var art = level switch
        {
            MenuExportLevel.Full => MenuArtKinds.All,
            MenuExportLevel.Faithful => MenuArtKinds.ImageAndPreview,
            MenuExportLevel.Still => MenuArtKinds.Image,
            _ => MenuArtKinds.None,
        };

        var result = await DvdExport.ToBundleAsync(builder, disc, dest,
            art == MenuArtKinds.None ? null : new DvdArtOptions
            {
                Decoder = new FfmpegMenuDecoder(ffmpeg!),
                Kinds = art,
            }, progress: progress, ct: ct);
        notes.AddRange(result.Warnings.Messages());

        return new MenuExportResult(result.BundlePath, level, result.Menus, result.UnrippedButtons, notes);
    }

    /// <summary>Refuses to build a menu that would turn out empty, and says so while doing it.
    /// Every title set the jobs came from must read back as video; when menus are read too,
    /// one menu that reads back is enough, and only menus that exist but can't be read fail.</summary>
    internal static void EnsureReadable(DvdDisc disc, DiscMap map,
        IEnumerable<RipJob> jobs, bool reads_menus)
    {
        // An orphan PGC's own title set wins over its title's. Jobs whose title isn't in the map
        // give null and are dropped by OfType.
        var vtsns = jobs.Select(j => j.OrphanPgc?.Vts ?? map.GetTitle(j.DvdTitle)?.Vtsn)
            .OfType<int>().Distinct().ToList();
        foreach (var vtsn in vtsns)
        {
            // Only the first sector is read, and it counts as video when its first four bytes
            // match a fixed signature. An empty or too-short read fails.
            if (!IsVideo(disc.ReadTitleSectors(vtsn, 0, 0)))
                throw Unreadable(disc, $"title set {vtsn}'s video");
        }

        if (!reads_menus) return;
        bool menus_lost = false;
        // The VMG domain is tried first with title set 0, then each title set the jobs use.
        foreach (var (domain, vtsn) in new[] { (DvdDomain.VmgMenu, 0) }.Concat(
                     vtsns.Select(v => (DvdDomain.VtsMenu, v))))
        {
            var units = disc.MenuUnits(domain, vtsn);
            if (units.Count == 0) continue;
            int def = disc.DefaultMenuUnit(domain, vtsn);
            var pgcs = units[def].Pgcs;
            int m = 1;
            while (m <= pgcs.Count && pgcs[m - 1].Cells.Count == 0) m++;
            if (m > pgcs.Count) continue;
            // A single readable menu anywhere is enough, so the rest are not checked. Only when no
            // existing menu reads back does the throw below happen.
            if (IsVideo(disc.ReadMenuCell(domain, vtsn, m, 1, def))) return;
            menus_lost = true;
        }

        if (menus_lost) throw Unreadable(disc, "the menus' video");
    }

    private static bool IsVideo(byte[]? sectors)
        => sectors is { Length: >= 4 } && sectors[0] == 0 && sectors[1] == 0
           && sectors[2] == 1 && sectors[3] == 0xBA;

    private static IOException Unreadable(DvdDisc disc, string what) => new(
        $"The disc menu wasn't made: {what} can't be read from {disc.SourcePath} any more, so the menu would have "
        + "no pictures and its files couldn't play. The ripped files are fine. Check the disc or network share is still "
        + "there, open the disc again, and use Tools > Make disc menu from ripped files.");

    /// <summary>The manifest as compact JSON.</summary>
    public static string CompactJson(Manifest manifest) => DvdExport.CompactJson(manifest);

    /// <summary>Does every ripped main file keep the audio and subtitle tracks of the title set
    /// it came from? Checked with ffprobe.</summary>
    private static async Task<bool> EncodedFilesKeepDiscTracksAsync(
        DvdDisc disc, DiscMap map, IReadOnlyList<RipJob> done, string ffmpeg,
        List<string> notes, CancellationToken ct)
    {
        var main = done.Where(j => j.Role is ContentRole.Movie or ContentRole.Episode).ToList();
        // With no main files there is nothing to prove, so the disc's tracks are not kept.
        if (main.Count == 0) return false;
        foreach (var job in main)
        {
            var title = map.GetTitle(job.DvdTitle);
            // A title missing from the map, or a title set the disc lacks, makes the whole check
            // fail.
            if (title == null || !disc.TitleSets.TryGetValue(title.Vtsn, out var vts)) return false;
            var tracks = await TrackCheck.ProbeAsync(ffmpeg, job.OutputFile!, ct);
            string? mismatch = tracks == null ? "ffprobe couldn't read it" : TrackCheck.Mismatch(vts, tracks);
            if (mismatch != null)
            {
                notes.Add($"The menu's audio and subtitle choices are left out: "
                          + $"{Path.GetFileName(job.OutputFile)} doesn't keep the disc's tracks ({mismatch}).");
                return false;
            }
        }
        return true;
    }

    /// <summary>How many of the menu's buttons no ripped or queued file would play.</summary>
    public static int CountUnrippedButtons(DiscMap map, DiscPlanner planner, IReadOnlyList<RipJob> queued)
        => Preview(map, planner, queued).UnrippedButtons;

    /// <summary>The titles behind the menu's unripped buttons, mapped onto the titles they
    /// duplicate and leaving out junk titles.</summary>
    public static IReadOnlyList<DvdTitleInfo> TitlesMenusNeed(
        DiscMap map, DiscPlanner planner, IReadOnlyList<RipJob> queued)
    {
        // Keyed by Ttn, so duplicates that map to the same lead appear once, in title order.
        SortedDictionary<int, DvdTitleInfo> todo = new();
        foreach (int ttn in Preview(map, planner, queued).MissingTitles)
        {
            DvdTitleInfo? title = map.GetTitle(ttn);
            // A duplicate is replaced by its lead title. If the lead isn't in the map, the
            // duplicate itself is kept.
            if (title?.DuplicateOf is int lead) title = map.GetTitle(lead) ?? title;
            if (title is { JunkReason: null }) todo[title.Ttn] = title;
        }
        return todo.Values.ToList();
    }

    private static MenuManifestBuilder Preview(DiscMap map, DiscPlanner planner, IReadOnlyList<RipJob> queued)
    {
        // A queued title's future file stands in for it until ripping writes the real one.
        string dir = Path.GetTempPath();
        var catalog = new MediaCatalog(map, planner, queued, dir,
            j => Path.Combine(dir, j.RelativePath));
        return MediaCatalog.Builder(map.Disc, map, planner, catalog, MenuExportLevel.Still,
            keepsDiscTracks: false);
    }

    /// <summary>The folder the bundle goes in: the deepest folder holding all the files, kept
    /// inside the output root and lifted out of a known extras subfolder.</summary>
    public static string BundleFolder(IEnumerable<string> files, string outputRoot)
    {
        var dirs = files.Select(f => Path.GetFullPath(Path.GetDirectoryName(f)!))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string root = Path.GetFullPath(outputRoot);
        if (dirs.Count == 0) return root;
        string common = dirs[0];
        foreach (var dir in dirs.Skip(1))
        {
            // This climbs one parent at a time until dir sits under common. At a drive root
            // GetDirectoryName returns null and common becomes root, so the loop can end. For
            // example, C:\Out\Show\S1 and C:\Out\Show\S2 meet at C:\Out\Show.
            while (!IsUnder(dir, common))
                common = Path.GetDirectoryName(common) ?? root;
        }
        // If the common folder lies outside the output root, the bundle goes in the root itself.
        if (!IsUnder(common, root)) return root;
        return TrimKnownSubfolder(common, root);
    }

    private static string TrimKnownSubfolder(string dir, string root)
    {
        string name = Path.GetFileName(dir);
        // Only one level is lifted, and never above the output root. For example, Show\Extras
        // becomes Show.
        if (KnownSubfolders.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            string? parent = Path.GetDirectoryName(dir);
            if (parent != null && IsUnder(parent, root)) return parent;
        }
        return dir;
    }

    private static bool IsUnder(string path, string dir)
    {
        char sep = Path.DirectorySeparatorChar;
        // The trailing separator on both sides keeps C:\Out\Show 2 from counting as under
        // C:\Out\Show. A path also counts as under itself.
        return (path.TrimEnd(sep) + sep).StartsWith(dir.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase);
    }

    public static string BundleName(DiscIdentity id)
    {
        // A blank title falls back to "Disc", which is also the fallback if the cleaned name ends
        // up unusable.
        string name = string.IsNullOrWhiteSpace(id.Title) ? "Disc" : id.Title;
        if (id.Year is int year)
            name += $" ({year})";
        if (id.Kind == DiscKind.TvShow && id.Season is int season)
            name += $" - Season {season:00}";
        // The disc number is added for TV discs, and for other discs only when it is above 1. For
        // example, "Film (1999) - Disc 2", or "Show (2005) - Season 03 - Disc 1".
        if (id.DiscNumber is int number && (id.Kind == DiscKind.TvShow || number > 1))
            name += $" - Disc {number}";
        return TextTools.SafeFileName(name, "Disc");
    }
}
