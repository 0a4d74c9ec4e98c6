/*
 * Turns DVD menu cells read from the disc into image, clip, audio and button highlight files under
 * the asset root, with each returned path relative, such as "menus/x.jpg". MakeAsync copies a
 * cell's bytes into a scratch ".work" folder, hands that copy to the decoder, and then draws
 * highlight PNGs from the cell's subpicture. TitleHighlights and TransitionAsync keep their
 * results in per-instance dictionaries, so one maker reused across a disc avoids repeated work.
 * Cleanup deletes the scratch folder that the constructor created, so it belongs after every other
 * call.
 */
using OpenVideoMenu;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>Turns everything a menu shows — the still picture, the motion, the buttons, the music — into folder files, and
/// caches the results which recur (transition clips, the per-row button sets).</summary>
public sealed class MenuArtMaker
{
    public const string Folder = "menus";

    private readonly DvdDisc _disc;
    private readonly IMenuVideoDecoder? _decoder;
    private readonly string _assetRoot;
    private readonly string _work;
    private readonly DvdWarnings _warnings;
    /// <summary>
    /// Keyed by the joined cell list. A null value means the transition was already tried and gave
    /// no clip, or is still being made.
    /// </summary>
    private readonly Dictionary<string, string?> _transitions = [];
    /// <summary>
    /// Keyed by titleset and navigation sector. Each value maps a button number to its selected and
    /// activated image paths.
    /// </summary>
    private readonly Dictionary<(int Vtsn, uint NavSector), Dictionary<int, (string?, string?)>> _titleHighlights = [];
    /// <summary>
    /// Makes sure the missing-decoder warning is added only once per maker.
    /// </summary>
    private bool _toldNoDecoder;

    public MenuArtMaker(DvdDisc disc, IMenuVideoDecoder? decoder, string assetRoot, DvdWarnings warnings)
    {
        _disc = disc;
        _decoder = decoder;
        _assetRoot = assetRoot;
        _warnings = warnings;
        _work = Path.Combine(assetRoot, ".work");
        Directory.CreateDirectory(Path.Combine(assetRoot, Folder));
        Directory.CreateDirectory(_work);
    }

    public MenuArtMaker(DvdDisc disc, string? ffmpeg, string assetRoot, DvdWarnings warnings)
        : this(disc, new FfmpegMenuDecoder(ffmpeg), assetRoot, warnings)
    {
    }

    /// <summary>Asks the decoder for an asset; a failed decoder shows up to the person with its own reason.</summary>
    private async Task<bool> Decoded(Task<DecodeResult> work)
    {
        var result = await work;
        // A failure with no error text adds nothing here. The caller may add its own warning, as
        // the picture path does.
        if (!result.Ok && !string.IsNullOrEmpty(result.Error))
            _warnings.Add(DvdWarningCode.ArtDecoder, result.Error);
        return result.Ok;
    }

    /// <summary>
    /// One menu's still picture, motion, looping line, music, and the table of highlight images.
    /// PlaysOnce follows the cell's still time — the loop's cell when a loop is given, since the loop is what
    /// the person watches after the first pass.
    /// </summary>
    public async Task<MenuArtSet> MakeAsync(MenuNode menu, string id, MenuArtKinds kinds,
        CancellationToken ct, MenuNode? loop = null, IReadOnlyList<HighlightInfo>? sets = null)
    {
        var decoder = _decoder;
        // Asking only for highlights needs no decoder, so that case raises no warning.
        if (decoder is null && (kinds & (MenuArtKinds.Stills | MenuArtKinds.Motion | MenuArtKinds.Music)) != 0 && !_toldNoDecoder)
        {
            _toldNoDecoder = true;
            _warnings.Add(DvdWarningCode.NoDecoder, "No video decoder: the menus have plain backgrounds, without motion or music.");
        }

        var art = new MenuArtSet();
        var data = _disc.ReadMenuCell(menu.Domain, menu.Vtsn, menu.Pgcn, menu.Cell, menu.MenuUnit);
        // An unreadable cell yields an empty art set, and no temporary file is written.
        if (data is null)
        {
            _warnings.Add(DvdWarningCode.MenuVideoUnreadable, $"{id}: couldn't read the menu's video from the disc.");
            return art;
        }

        var pgc = _disc.GetPgc(menu.Domain, menu.Vtsn, menu.Pgcn, menu.MenuUnit);
        // Cell numbers are one-based, so cell 1 is at index 0.
        var cell = pgc?.Cells[menu.Cell - 1];
        var vob = Path.Combine(_work, id + ".vob");
        await File.WriteAllBytesAsync(vob, data, ct);
        var duration = cell?.Duration.TotalSeconds ?? 0;
        // A menu counts as still when its cell is unknown or fewer than three pictures are found
        // in the data.
        var isStill = cell is null || MenuStreams.CountPictures(data, 3) < 3;
        var buttonsAt = menu.Highlight.ButtonsAt.TotalSeconds;
        art.PlaysOnce = (loop is null ? cell : _disc.GetPgc(loop.Domain, loop.Vtsn, loop.Pgcn, loop.MenuUnit)
            ?.Cells.ElementAtOrDefault(loop!.Cell - 1)) is { StillTime: not 0 };

        var image = $"{Folder}/{id}.jpg";
        // Still menus, and menus that play once with no loop, pass null and let the decoder choose
        // the frame. Otherwise the frame is taken when the buttons appear, or at 1 s, clamped to
        // 0.2 s before the end. With a duration of 5, buttonsAt 0 gives 1 and buttonsAt 7 gives
        // 4.8. A duration of 0.1 gives 0.
        var stillAt = isStill || (art.PlaysOnce && loop is null) ? null
            : (double?)Math.Clamp(buttonsAt > 0 ? buttonsAt : 1, 0, Math.Max(0, duration - 0.2));
        if (decoder is not null && kinds.HasFlag(MenuArtKinds.Stills)
            && await Decoded(decoder.StillAsync(vob, Path.Combine(_assetRoot, image), stillAt, ct)))
            art.Image = image;
        else if (decoder is not null && kinds.HasFlag(MenuArtKinds.Stills))
            _warnings.Add(DvdWarningCode.MenuPictureFailed, $"{id}: ffmpeg couldn't decode the menu picture.");

        if (decoder is not null)
        {
            // Motion and music are exclusive, so a moving menu gets no separate audio file.
            if (!isStill && kinds.HasFlag(MenuArtKinds.Motion))
            {
                var video = $"{Folder}/{id}.mp4";
                var source = vob;
                // The menu moves on while the person waits: the clip keeps going after the looping line begins,
                // the way the menu does.
                if (loop is not null && _disc.ReadMenuCell(loop.Domain, loop.Vtsn, loop.Pgcn, loop.Cell, loop.MenuUnit) is { } tail)
                {
                    source = Path.Combine(_work, id + "-loop.vob");
                    await using (var merged = File.Create(source))
                    {
                        await merged.WriteAsync(data, ct);
                        await merged.WriteAsync(tail, ct);
                    }
                    // The loop point is the first cell's length in seconds, rounded to two places;
                    // 12.3456 becomes 12.35. It is cleared again if the clip fails, so a loop
                    // point never exists without a video.
                    art.LoopStart = Math.Round(duration, 2);
                }
                if (await Decoded(decoder.ClipAsync(source, Path.Combine(_assetRoot, video), menu.Video, ct)))
                    art.Video = video;
                else
                    art.LoopStart = null;
                // Only the merged copy is removed here. The plain copy is still needed for
                // highlights and is deleted at the end.
                if (source != vob)
                    ArtProcess.TryDelete(source);
                // Button delays of 0.2 s or less are left unset.
                if (buttonsAt > 0.2)
                    art.ButtonsAt = Math.Round(buttonsAt, 2);
            }
            else if (isStill && kinds.HasFlag(MenuArtKinds.Music) && duration > 0 && MenuStreams.HasAudio(data))
            {
                var audio = $"{Folder}/{id}.m4a";
                if (await Decoded(decoder.AudioAsync(vob, Path.Combine(_assetRoot, audio), ct)))
                    art.Audio = audio;
            }
        }

        // Highlights need the PGC, because the PGC supplies the palette.
        if (kinds.HasFlag(MenuArtKinds.Highlights) && pgc is not null)
        {
            Highlights(menu, id, data, pgc.Palette, art);
            var index = 0;
            foreach (var entry in sets ?? [])
            {
                index++;
                // The set's navigation pack is located by its sector offset from the cell's first
                // sector. An empty entry is still added when no picture is found, so SetButtons
                // keeps the same index as sets.
                var spu = cell is null ? null : MenuStreams.SubpictureAt(data, (int)(entry.NavSector - cell.FirstSector), Rects(entry.Buttons));
                art.SetButtons.Add(spu is null ? []
                    : Draw(entry, entry.Buttons, spu, pgc.Palette, $"{id}-s{index}"));
            }
        }

        ArtProcess.TryDelete(vob);
        return art;
    }

    private void Highlights(MenuNode menu, string id, byte[] cell, IReadOnlyList<uint> palette, MenuArtSet art)
    {
        var spu = MenuStreams.ReadSubpicture(cell);
        if (spu is null)
            return;

        foreach (var (number, states) in Draw(menu.Highlight, [.. menu.Buttons.Select(bn => bn.Button)], spu, palette, id))
            art.Buttons[number] = states;
    }

    /// <summary>
    /// Buttons without an area are left out of the rectangle list passed to the subpicture search.
    /// </summary>
    private static List<(int X, int Y, int W, int H)> Rects(IEnumerable<DvdButton> buttons)
        => [.. buttons.Where(b => b.HasArea).Select(b => (b.X0, b.Y0, b.Width, b.Height))];

    /// <summary>Two images a button: selected and activated — by the button's colors from the highlight data.</summary>
    private Dictionary<int, (string?, string?)> Draw(HighlightInfo hl, IEnumerable<DvdButton> buttons, Subpicture spu, IReadOnlyList<uint> palette, string prefix)
    {
        var result = new Dictionary<int, (string?, string?)>();
        // With fewer than three color tables, no images are drawn at all.
        if (hl.ColorTables.Count < 3)
            return result;
        foreach (var b in buttons)
        {
            // ColorTable is one-based and clamped into the three tables. A value of 0 uses the
            // first table and 5 uses the third.
            var (sel, act) = hl.ColorTables[Math.Clamp(b.ColorTable - 1, 0, 2)];
            string? Make(uint word, string state)
            {
                using var image = HighlightRenderer.Render(spu, b, word, palette);
                if (image is null)
                    return null;

                var file = $"{Folder}/{prefix}-b{b.Number}-{state}.png";
                HighlightRenderer.SavePng(image, Path.Combine(_assetRoot, file));
                return file;
            }
            var selected = Make(sel, "selected");
            var activated = Make(act, "activated");
            // A button is recorded when at least one of its two states produced an image.
            if (selected is not null || activated is not null)
                result[b.Number] = (selected, activated);
        }
        return result;
    }

    /// <summary>
    /// The highlight pictures one row of a titleset's menu uses, drawn on demand and cached. The sectors up to 1024
    /// either side of the stamped navigation pack, within the cell, are read and the picture found there is drawn.
    /// </summary>
    public Dictionary<int, (string?, string?)> TitleHighlights(int vtsn, int pgcn, int cellNumber, HighlightInfo hl)
    {
        // The cache key ignores pgcn and cellNumber, so the first call for a titleset and sector
        // decides the result.
        if (_titleHighlights.TryGetValue((vtsn, hl.NavSector), out var drawn))
            return drawn;

        var result = new Dictionary<int, (string?, string?)>();
        var pgc = _disc.GetPgc(DvdDomain.Title, vtsn, pgcn);
        var cell = pgc?.Cells.ElementAtOrDefault(cellNumber - 1);
        if (pgc is not null && cell is not null)
        {
            // The read window is clipped to the cell. With NavSector 5000 and a cell spanning 4500
            // to 9000, sectors 4500 to 6024 are read. The condition keeps the unsigned subtraction
            // from wrapping when NavSector is 1024 or less.
            var first = Math.Max(cell.FirstSector, hl.NavSector > 1024u ? hl.NavSector - 1024u : 0);
            var last = Math.Min(cell.LastSector, hl.NavSector + 1024u);
            var data = _disc.ReadTitleSectors(vtsn, first, last);
            if (data is not null
                && MenuStreams.SubpictureAt(data, (int)(hl.NavSector - first), Rects(hl.Buttons)) is { } spu)
                result = Draw(hl, hl.Buttons, spu, pgc.Palette, $"vts{vtsn}-nav{hl.NavSector}");
        }
        // Empty results are cached as well, so a failed read is not retried.
        return _titleHighlights[(vtsn, hl.NavSector)] = result;
    }

    /// <summary>The animation between two menus (or a menu and a title), decoded from the cells' own data; cached, and null
    /// without a decoder.</summary>
    public async Task<string?> TransitionAsync(IReadOnlyList<MenuCellRef> cells, VideoAttributes video, CancellationToken ct)
    {
        if (cells.Count == 0 || _decoder is null)
            return null;

        var key = string.Join("+", cells.Select(c => $"{c.Domain}-{c.Vtsn}-{c.Pgcn}-{c.Cell}"));
        if (_transitions.TryGetValue(key, out var existing))
            return existing;
        // The null placeholder goes in before any decoding. Any early return below, and any repeat
        // call with the same key, then gives null without another attempt.
        _transitions[key] = null;

        var seconds = cells.Sum(c => _disc.GetPgc(c.Domain, c.Vtsn, c.Pgcn, c.Unit)
            ?.Cells.ElementAtOrDefault(c.Cell - 1)?.Duration.TotalSeconds ?? 0);
        // Only transitions lasting from 0.5 s to 180 s are decoded.
        if (seconds < 0.5 || seconds > 180)
            return null;
        var parts = cells.Select(c => _disc.ReadMenuCell(c.Domain, c.Vtsn, c.Pgcn, c.Cell, c.Unit)).ToList();
        if (parts.Any(p => p is null))
            return null;

        // The count already includes this key's placeholder, so the first transition file is named
        // transition-1.
        var name = $"transition-{_transitions.Count}";
        var vob = Path.Combine(_work, $"{name}.vob");
        await using (var file = File.Create(vob))
            foreach (var p in parts!)
                await file.WriteAsync(p!, ct);

        var rel = $"{Folder}/{name}.mp4";
        var ok = await Decoded(_decoder.ClipAsync(vob, Path.Combine(_assetRoot, rel), video, ct));
        ArtProcess.TryDelete(vob);
        return _transitions[key] = ok ? rel : null;
    }

    public void Cleanup()
    {
        try
        {
            // A scratch folder that can't be removed is left in place without an error.
            Directory.Delete(_work, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
