/*
 * Assigns a menu page's OCR lines to DVD buttons as captions and keeps unclaimed lines as
 * headings. A page where legal text dominates is rejected before anything else. Otherwise the
 * lines are stripped of leading glyphs, filtered for junk and scaled to video pixels. Lines are
 * then matched in four passes: lines inside a button's area, then nearby lines for buttons still
 * without a caption, then wrapped continuation lines, and finally a pass that drops captions with
 * almost no letters. Each pass checks and updates the shared used set, so a line goes to at most
 * one button.
 */
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Ocr;

public static class MenuLabeler
{
    public static MenuLabels Assign(IReadOnlyList<DvdButton> buttons, VideoAttributes video, OcrPageResult ocr)
    {
        if (OcrJunk.IsBoilerplateScreen(ocr))
        {
            return new MenuLabels { Rejected = true };
        }

        var labels = new MenuLabels();
        // Maps OCR image pixels to video pixels; for example, a 1440-wide image over 720-wide
        // video gives sx = 0.5. A zero image size leaves the factor at 1.
        double sx = ocr.ImageWidth > 0 ? (double)video.Width / ocr.ImageWidth : 1;
        double sy = ocr.ImageHeight > 0 ? (double)video.Height / ocr.ImageHeight : 1;

        // Icon glyphs OCR as stray symbols at a line’s left end; strip them before filtering junk.
        var lines = ocr.Lines
            .Select(StripLeadingGlyphs)
            .Where(l => !Junk.IsMatch(l.Text.Trim()) && !OcrJunk.IsJunk(l.Text))
            .Select(l => l.Scaled(sx, sy))
            .ToList();
        // Lines already given to a button; every later pass skips these, and whatever is left at
        // the end becomes a heading.
        var used = new HashSet<OcrLine>();
        // Buttons without area take no part at all; ToDictionary throws if two buttons share a
        // number.
        var rects = buttons.Where(b => b.HasArea)
            .ToDictionary(b => b.Number, b => new PixelRect(b.X0, b.Y0, b.Width, b.Height));

        // When two buttons' areas both cover a line, the button enumerated first keeps it, because
        // used is updated before the next button is read.
        foreach (var (num, rect) in rects)
        {
            // Read the lines inside each button’s own display area.
            var own = lines
                .Where(l => !used.Contains(l) && l.Box.Area > 0
                            && (rect.Contains(l.Box.CenterX, l.Box.CenterY)
                                || rect.IntersectionArea(l.Box) >= 0.5 * l.Box.Area))
                .OrderBy(l => l.Box.Y).ThenBy(l => l.Box.X).ToList();
            // A line belongs to the button if its center lies inside it or if at least half of the
            // line's own area overlaps it.
            if (own.Count == 0)
            {
                continue;
            }

            // Drop lines that sit inside another, smaller button.
            own = own.Where(l => !rects.Any(o => o.Key != num && o.Value.Area < rect.Area
                                                          && o.Value.Contains(l.Box.CenterX, l.Box.CenterY))).ToList();
            // Lines dropped here stay unused, so the smaller button inside can still claim them.
            if (own.Count == 0)
            {
                continue;
            }
            labels.ButtonText[num] = string.Join(" ", own.Select(l => l.Text));
            foreach (var l in own)
            {
                used.Add(l);
            }
        }

        // Each leftover line beside or just below a button without a caption yet.
        var candidates = new List<(int Button, OcrLine Line, string Caption, double Order)>();
        foreach (var (num, rect) in rects)
        {
            // Only buttons that found no text in their own area look at surrounding lines.
            if (labels.ButtonText.ContainsKey(num))
            {
                continue;
            }
            foreach (var line in lines)
            {
                if (used.Contains(line))
                {
                    continue;
                }
                // Peel a leading run of short words (an OCR icon glyph) inside the button to expose the text.
                var l = line.Level != null ? line : TrimIconWords(line, rect);
                var p = l.Place;
                // Lines more than 40 pixels tall are never taken as a nearby caption.
                if (p.Height > 40)
                {
                    continue;
                }
                bool sameRow = SameRow(rect, p);
                // Text to the right must start past the button's horizontal middle and within 260
                // pixels of its right edge; its Order is just the gap, so it ranks ahead of the
                // other placements.
                if (sameRow && p.X >= rect.X + rect.Width / 2 && p.X - rect.Right < 260)
                {
                    candidates.Add((num, line, l.Text, Math.Max(0, p.X - rect.Right))); // Just right of the button.
                }
                else if (sameRow && p.X < rect.X && p.Right <= rect.X + rect.Width / 2 && rect.X - p.Right < 120)
                {
                    // Text to the left ranks with 40 added to its gap, text below with 20 added.
                    candidates.Add((num, line, l.Text, 40 + Math.Max(0, rect.X - p.Right))); // Just left of it.
                }
                else if (p.Y >= rect.Bottom - 4 && p.Y - rect.Bottom < 50
                         && p.CenterX > rect.X - 20 && p.CenterX < rect.Right + 20)
                {
                    // Below means starting between 4 pixels above and 50 pixels below the bottom
                    // edge, with the line's center within 20 pixels of the button's width.
                    candidates.Add((num, line, l.Text, 20 + (p.Y - rect.Bottom)));
                }
            }
        }

        foreach (var (num, line, text, _) in candidates.OrderBy(c => c.Order))
        {
            if (labels.ButtonText.ContainsKey(num) || used.Contains(line))
            {
                continue; // First claim wins; one line belongs to one button.
            }
            labels.ButtonText[num] = text;
            used.Add(line);
        }

        // A caption may wrap onto the lines below it; append up to three of them.
        foreach (var (num, text) in labels.ButtonText.ToList())
        {
            // The wrap search starts from the lowest used line whose text is a substring of the
            // caption.
            var baseline = lines.Where(l => used.Contains(l) && text.Contains(l.Text))
                                .OrderByDescending(l => l.Place.Y).FirstOrDefault();
            if (baseline == null)
            {
                continue;
            }
            var cur = baseline;
            var extra = new List<string>();
            while (true)
            {
                // The next line must start no more than 3 pixels above the current line's bottom
                // and within 0.8 of its height below it. Its height must be within 45% of the
                // current height, it must overlap the current line horizontally by at least 30% of
                // the narrower width, and it must not lie inside another button. For a 20-pixel
                // line, the gap can be at most 16 pixels and the next height 11 to 29.
                var next = lines.FirstOrDefault(l => !used.Contains(l)
                    && l.Place.Y >= cur.Place.Bottom - 3 && l.Place.Y - cur.Place.Bottom <= cur.Place.Height * 0.8
                    && Math.Abs(l.Place.Height - cur.Place.Height) <= cur.Place.Height * 0.45
                    && Math.Min(l.Place.Right, cur.Place.Right) - Math.Max(l.Place.X, cur.Place.X)
                       >= 0.3 * Math.Min(l.Place.Width, cur.Place.Width)
                    && !rects.Any(r => r.Key != num && r.Value.Contains(l.Place.CenterX, l.Place.CenterY))
                    // A same-size caption in another column belongs there, not as a wrap of this line.
                    && !rects.Any(r => r.Key != num && SameRow(r.Value, l.Place)
                                       && l.Place.X >= r.Value.X + r.Value.Width / 2 && l.Place.X - r.Value.Right < 260));
                // The limit is checked after a match is found, so no more than three lines are
                // appended.
                if (next == null || extra.Count >= 3)
                {
                    break;
                }
                extra.Add(next.Text);
                used.Add(next);
                cur = next;
            }
            if (extra.Count > 0)
            {
                labels.ButtonText[num] = text + " " + string.Join(" ", extra);
            }
        }

        // A nearly letterless fragment is an icon misread as text.
        foreach (var (num, text) in labels.ButtonText.ToList())
        {
            // For example, "V+" has one letter and is removed. Its lines stay in used, so they do
            // not come back as headings.
            if (text.Count(char.IsLetter) < MinCaptionLetters)
            {
                labels.ButtonText.Remove(num);
            }
        }

        // Leftover lines become headings, largest first.
        labels.Headings.AddRange(lines.Where(l => !used.Contains(l))
                                      .OrderByDescending(l => l.Place.Height).ThenBy(l => l.Place.Y));
        return labels;
    }

    /// <summary>
    /// Matches text of up to three non-word characters, the empty string included.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Junk =
        new(@"^[\W_]{0,3}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // A lone symbol, or a symbol misread next to a letter — “V+”, “)V+”.
    private static readonly System.Text.RegularExpressions.Regex GlyphWord =
        new(@"^\S{0,3}[+>»•→*=~|<]\S{0,3}$|^[^\p{L}\p{N}]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private const int MinCaptionLetters = 2;

    /// <summary>
    /// Drops a leading run of words of up to three characters whose centers lie inside the button,
    /// always keeping the last word. The trim is applied only if the first kept word starts at or
    /// past the button's middle. The new box keeps the line's original Y and height.
    /// </summary>
    private static OcrLine TrimIconWords(OcrLine line, PixelRect button)
    {
        if (line.Words.Count < 2)
        {
            return line;
        }
        int drop = 0;
        while (drop < line.Words.Count - 1 && line.Words[drop].Text.Length <= 3
               && button.Contains(line.Words[drop].Box.CenterX, line.Words[drop].Box.CenterY))
        {
            drop++;
        }
        if (drop == 0 || line.Words[drop].Box.X < button.X + button.Width / 2)
        {
            return line; // Running left of the button, or nothing to peel.
        }
        var words = line.Words.Skip(drop).ToList();
        int x0 = words.Min(w => w.Box.X);
        return line with
        {
            Text = string.Join(" ", words.Select(w => w.Text)),
            Box = new PixelRect(x0, line.Box.Y, words.Max(w => w.Box.Right) - x0, line.Box.Height),
            Words = words,
        };
    }

    /// <summary>
    /// Removes leading words that match GlyphWord but never the last word; for example, "»" then
    /// "Play" becomes "Play", with the box narrowed to start at "Play".
    /// </summary>
    private static OcrLine StripLeadingGlyphs(OcrLine line)
    {
        if (line.Words.Count < 2)
        {
            return line;
        }
        int drop = 0;
        while (drop < line.Words.Count - 1 && GlyphWord.IsMatch(line.Words[drop].Text))
        {
            drop++;
        }
        if (drop == 0)
        {
            return line;
        }
        var words = line.Words.Skip(drop).ToList();
        int x0 = words.Min(w => w.Box.X);
        int x1 = words.Max(w => w.Box.Right);
        return line with
        {
            Text = string.Join(" ", words.Select(w => w.Text)),
            Box = new PixelRect(x0, line.Box.Y, x1 - x0, line.Box.Height),
            Words = words,
        };
    }

    /// <summary>
    /// The vertical overlap must be at least half the shorter height; heights 40 and 20 overlapping
    /// by 12 give 12 ≥ 10, which counts as the same row.
    /// </summary>
    private static bool SameRow(PixelRect rect, PixelRect line) =>
        Math.Min(rect.Bottom, line.Bottom) - Math.Max(rect.Y, line.Y)
        >= 0.5 * Math.Min(rect.Height, line.Height);
}
