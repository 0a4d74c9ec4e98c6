using System.Text.RegularExpressions;

namespace DVDTamer.Core.Ocr;

public static class OcrJunk
{
    public const int MaxNameLength = 70;

    /// <summary>
    /// Whitespace-only text, text over 70 characters, boilerplate, letterless text and mostly
    /// non-Latin text are all junk.
    /// </summary>
    public static bool IsJunk(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        var t = text.Trim();
        if (t.Length > MaxNameLength)
        {
            return true; // Real names are short; long runs are OCR-of-art.
        }
        if (Boilerplate.IsMatch(t))
        {
            return true;
        }
        int letters = t.Count(c => char.IsLetter(c));
        if (letters == 0)
        {
            return true;
        }
        // Latin letters, accented ones included, must make up most of the letters.
        if (t.Count(c => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z')
                         || (c >= 0x00C0 && c <= 0x024F)) < letters * 0.8)
        {
            return true;
        }
        // Quote, ampersand and punctuation count as text; ©® and the like do not.
        return t.Count(c => char.IsLetterOrDigit(c) || c == ' ' || "'&,.!?:-–()".Contains(c)) < t.Length * 0.75;
    }

    // A screen is legal boilerplate when at least 30% of its text sits on warning or copyright lines.
    public static bool IsBoilerplateScreen(OcrPageResult page)
    {
        var lines = page.Lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).ToList();
        if (lines.Count == 0)
        {
            // A page with no text is never rejected.
            return false;
        }
        // Shares are weighted by character count, so one long warning line can outweigh several
        // short titles.
        int all = lines.Sum(l => l.Text.Length);
        int legal = lines.Where(l => Boilerplate.IsMatch(l.Text) || LegalVocabulary.IsMatch(l.Text)).Sum(l => l.Text.Length);
        return legal >= 0.3 * all;
    }

    private static readonly Regex Boilerplate = new(
        @"\bF\.?B\.?I\b|federal\s+law|copyright|unauthori[sz]ed|infringement|interpol|title\s+17|u\.?s\.?\s+code|all\s+rights\s+reserved|licensed\s+for|private\s+home\s+(use|exhibition)|macrovision",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LegalVocabulary = new(
        @"\bwarning\b|\bcriminal\b|penalt(y|ies)|prosecut|\bexhibition\b|\breproduction\b|\bdistribution\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
