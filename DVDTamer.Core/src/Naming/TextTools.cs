using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Naming;

/// <summary>
/// Small text helpers shared by naming, OCR clean-up and file writing, so every part cleans
/// names and compares titles the same way.
/// </summary>
public static class TextTools
{
    /// <summary>Characters no file name may hold on Windows, macOS or Linux, so a library copies anywhere.</summary>
    private static readonly char[] Invalid = "<>\"/\\|?*".ToCharArray();

    /// <summary>
    /// A name fit for a file or folder: forbidden characters dropped, a colon written as " - ",
    /// no trailing dots or spaces; <paramref name="fallback"/> when nothing is left.
    /// </summary>
    public static string SafeFileName(string name, string fallback)
    {
        var s = Regex.Replace(name ?? "", @"\s*:\s*", " - ");
        s = new string(s.Where(c => !char.IsControl(c) && Array.IndexOf(Invalid, c) < 0).ToArray());
        s = CollapseSpaces(s).TrimEnd('.', ' ').TrimStart(' ');
        return s.Length == 0 || s.All(c => c is '.' or '-' or ' ') ? fallback : s;
    }

    /// <summary>Runs of white space as one space, trimmed: OCR and folder names are full of them.</summary>
    public static string CollapseSpaces(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Text reduced to what matters when comparing titles: lower case, accents and punctuation
    /// gone, single spaces between words. Apostrophes join ("don't" → "dont").
    /// </summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in (s ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (c is '\'' or '’' or '`') continue;
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return CollapseSpaces(sb.ToString());
    }

    /// <summary>
    /// How alike two titles are, 0 to 1: one minus the edit distance of their normalized forms
    /// over the longer one's length. Two blanks are not alike.
    /// </summary>
    public static double Similarity(string a, string b)
    {
        var x = Normalize(a);
        var y = Normalize(b);
        if (x.Length == 0 || y.Length == 0) return 0;
        if (x == y) return 1;
        var prev = new int[y.Length + 1];
        var cur = new int[y.Length + 1];
        for (var j = 0; j <= y.Length; j++) prev[j] = j;
        for (var i = 1; i <= x.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= y.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return 1 - (double)prev[y.Length] / Math.Max(x.Length, y.Length);
    }

    private static readonly HashSet<string> Minor = new(StringComparer.Ordinal)
        { "a", "an", "the", "and", "or", "of", "in", "on", "at", "to", "for", "by", "with" };

    private static readonly Regex Roman = new(@"^(?=[IVXLC]{2,}$)C{0,3}(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$");

    /// <summary>
    /// Menus shout: ALL-CAPS text becomes Title Case ("THE LOST EPISODE" → "The Lost Episode"),
    /// keeping Roman numerals and small joining words as a title writes them. Text that already
    /// has lower case is left as it is.
    /// </summary>
    public static string SmartCase(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.Any(char.IsLetter) || s.Any(char.IsLower)) return s;
        var words = s.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (Roman.IsMatch(w)) continue;
            var lower = w.ToLowerInvariant();
            words[i] = i > 0 && Minor.Contains(lower) ? lower
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(lower);
        }
        return string.Join(' ', words);
    }
}
