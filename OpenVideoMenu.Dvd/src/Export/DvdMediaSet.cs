using OpenVideoMenu.Dvd.Machine;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

// A convert's media and how its cells map onto it: the shared value between the manifest builder and the exporter.
public sealed record DvdMediaSet(
    Dictionary<string, MediaEntry> Media, CellMediaIndex Index, IReadOnlyList<MediaCells> Files);

public static class DvdMedia
{
    // One title file per title and per unreachable title-set PGC: titles take their own numbers, the PGCs count on from 1000.
    public static DvdMediaSet OneFilePerTitle(DvdDisc disc, Func<int, string?> fileOf, Func<int, int, string?>? clipOf = null,
        Func<string, string?>? labelOf = null, bool onceEach = false)
    {
        var refs = new Dictionary<string, string>();
        List<MediaCells> all = new List<MediaCells>();
        foreach (var e in disc.Vmg.Titles)
        {
            var path = fileOf(e.TitleNumber);
            if (path is null) continue;
            // Ids are "t" plus the title number, e.g. title 3 gives "t3", ordered as 3.
            var file = CellMediaIndex.CellsOf(disc, "t" + e.TitleNumber, e.TitleNumber, e.TitleNumber, 1, onceEach: onceEach);
            if (file?.Cells is null || file.Cells.Count == 0) continue;
            all.Add(file);
            refs[file.Id] = path;
        }
        if (clipOf is not null)
        {
            // Ordinals start at 1000 so clip files sort after title files, e.g. the first clip is
            // 1000 and the second 1001.
            int ord = 1000;
            // Title sets are taken in ascending number so clip ordinals are stable between runs.
            foreach (var (vtsn, vts) in disc.TitleSets.OrderBy(v => v.Key))
            {
                for (int pgcn = 1; pgcn <= vts.TitlePgcs.Count; pgcn++)
                {
                    if (disc.FindVtsTtnForPgc(vtsn, pgcn) != 0) continue; // reachable PGCs are already title files
                    var path = clipOf(vtsn, pgcn);
                    if (path is null) continue;
                    // Ids are "v", set number, "p", PGC number, e.g. set 2 PGC 5 gives "v2p5".
                    var file = CellMediaIndex.CellsOfPgc(disc, "v" + vtsn + "p" + pgcn, ord++, vtsn, pgcn, onceEach: onceEach);
                    if (file?.Cells is null || file.Cells.Count == 0) continue;
                    all.Add(file);
                    refs[file.Id] = path;
                }
            }
        }
        // Every file added has a path in refs, so the lookup never misses.
        var media = all.ToDictionary(f => f.Id, f => new MediaEntry
        {
            Ref = refs[f.Id],
            Label = labelOf?.Invoke(f.Id) ?? f.Id,
            Duration = f.Duration,
            Chapters = f.ChapterTimes.Count >= 2 ? f.ChapterTimes.Select(t => new Chapter { Time = t }).ToList() : null,
        });
        return new DvdMediaSet(media, new CellMediaIndex(all), all);
    }
}
