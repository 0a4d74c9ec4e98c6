using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using OpenVideoMenu.Dvd;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Menus;

/// <summary>
/// Films on disc that no title plays but a hidden button can reach, shown as one extra per film.
///
/// A film you can only reach from a button would otherwise never be ripped. So each of those
/// films is ripped from its single <c>PGC</c> into a folder of its own and offered as an extra.
/// </summary>
public static class OrphanClips
{
    /// <summary>The folder the clips are extracted into, beside the rips.</summary>
    public const string Folder = "disc clips";

    // Each disc's clips live in a folder of their own once there is a disc number, mirroring the
    // ripped queue's own per-disc folders — two discs can share a titleset and PGC number.
    public static string FolderFor(int? discNumber) =>
        discNumber is { } d ? Path.Combine(Folder, $"Disc {d}") : Folder;

    /// <summary>
    /// Rips each PGC into the clips folder, hidden from the media servers
    /// the way the rest of the queue is, so a disc's clips arrive with everything else.
    /// </summary>
    public static async Task<List<RipJob>> ExtractAsync(
        DvdDisc disc,
        string ffmpeg,
        IEnumerable<(int Vts, int Pgcn)> pgcs,
        string folder,
        List<string> warnings,
        CancellationToken ct,
        int? discNumber = null)
    {
        // Jobs are returned only for clips that ripped; a PGC that is missing, has no cells or
        // fails adds no job, so an empty list is a normal result.
        var jobs = new List<RipJob>();
        // Each disc gets a folder of its own — two discs on a box can share a titleset and PGC
        // number, which would aim two jobs at the same file.
        string target = Path.Combine(folder, FolderFor(discNumber));

        // Duplicate pairs are not filtered, so the same PGC listed twice is ripped twice to the
        // same output path.
        foreach (var (vts, pgcn) in pgcs)
        {
            ct.ThrowIfCancellationRequested();
            // The last argument is passed as -1 here; a null result or a PGC with no cells is
            // skipped without a warning.
            var pgc = disc.GetPgc(DvdDomain.Title, vts, pgcn, -1);
            if (pgc is null || pgc.Cells.Count == 0) continue;

            // The folder is created only once a PGC proves rippable, so a disc with no usable PGCs
            // leaves no empty clips folder behind.
            Directory.CreateDirectory(target);
            // The shared parent is hidden as well as the per-disc folder, so media servers skip
            // the whole clips tree and not just this disc's part.
            RipQueueRunner.HideFromMediaServers(Path.Combine(folder, Folder));
            RipQueueRunner.HideFromMediaServers(target);
            string output = Path.Combine(target, $"VTS {vts} PGC {pgcn}.mkv");
            try
            {
                // The whole PGC is the film, under a title number no real title uses.
                var title = new DvdTitleInfo
                {
                    Ttn = 0,
                    Vtsn = vts,
                    VtsTtn = 0,
                    Pgcns = [pgcn],
                    Duration = pgc.Duration,
                };
                // The job is built from the PGC's own duration rather than from the rip result.
                await new DvdRipper(ffmpeg).RipAsync(disc, title, output,
                    Path.GetTempPath(), ct: ct);

                // Status is already Done because the file exists by now; the queue only has to
                // file it as an extra.
                jobs.Add(new RipJob
                {
                    OrphanPgc = (vts, pgcn),
                    Role = ContentRole.Extra,
                    FromHiddenButton = true,
                    SourceLabel = $"VTS {vts} PGC {pgcn}",
                    Duration = pgc.Duration,
                    // Under a per-disc folder, else an orphan straight off disc 1 would claim the
                    // plain path a later disc's own clip could belong to.
                    RelativePath = Path.Combine(FolderFor(discNumber), Path.GetFileName(output)),
                    OutputFile = output,
                    Status = RipJobStatus.Done,
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
            {
                // A bad PGC needn't cost the rest of them, and a partial file is deleted like
                // any failed rip.
                ToolProcess.TryDelete(output);
                // Cancellation is not in the caught set, so it still ends the whole extraction
                // instead of becoming a warning.
                warnings.Add($"Couldn't make VTS {vts} PGC {pgcn}'s clip: {ex.Message}");
            }
        }

        return jobs;
    }
    /// <summary>
    /// Each near-duplicate title's own cells — the parts the title it duplicates doesn't play —
    /// rendered as an extra once that other title has been ripped whole.
    /// </summary>
    public static async Task<List<RipJob>> ExtractOwnCellsAsync(
        DvdDisc disc,
        DiscMap map,
        string ffmpeg,
        IReadOnlyList<RipJob> done,
        string folder,
        List<string> warnings,
        CancellationToken ct,
        int? discNumber = null)
    {
        var jobs = new List<RipJob>();
        string target = Path.Combine(folder, FolderFor(discNumber));

        // A title is handled at most once per call only if done already records it; jobs made in
        // this loop are not added to done.
        foreach (var t in map.Titles.Where(t => t.IsNearDuplicate))
        {
            ct.ThrowIfCancellationRequested();

            // Already rendered for this title.
            if (done.Any(j => j.OwnCellsOf == t.Ttn)) continue;

            // Only where the title it duplicates was ripped whole; its own cells are what that
            // file lacks.
            bool reaches = done.Any(j => j.DvdTitle == t.DuplicateOf && j.IsWholeTitle && j.AngleOf is null);
            // An angle rip or a partial rip of the duplicated title doesn't count, since its file
            // may not play the shared cells.
            if (!reaches) continue;

            Directory.CreateDirectory(target);
            RipQueueRunner.HideFromMediaServers(Path.Combine(folder, Folder));
            RipQueueRunner.HideFromMediaServers(target);
            string output = Path.Combine(target, $"Title {t.Ttn} own cells.mkv");
            try
            {
                // Only the title's own cells are passed, as (PGC number, cell) pairs in a set, so
                // shared cells are never rendered twice.
                var result = await new DvdRipper(ffmpeg).RipAsync(
                    disc, t, output, Path.GetTempPath(), ct: ct,
                    onlyCells: t.OwnCells.Select(c => (c.Pgcn, c.Cell)).ToHashSet());

                // Duration and layout come from the rip result because the own cells are shorter
                // than the title itself.
                jobs.Add(new RipJob
                {
                    OwnCellsOf = t.Ttn,
                    Role = ContentRole.Extra,
                    FromHiddenButton = true,
                    SourceLabel = $"Title {t.Ttn} own cells",
                    Duration = result.Duration,

                    // Under a per-disc folder, else this clip would claim the plain path a later
                    // disc's own clip could rip to.
                    RelativePath = Path.Combine(FolderFor(discNumber), Path.GetFileName(output)),
                    OutputFile = output,

                    Layout = result.Stream,
                    Status = RipJobStatus.Done,
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
            {
                // One title's bad cells needn't cost the rest.
                ToolProcess.TryDelete(output);
                warnings.Add($"Couldn't make title {t.Ttn}'s own cells (the parts its duplicate's file doesn't hold): {ex.Message}");
            }
        }

        return jobs;
    }
}
