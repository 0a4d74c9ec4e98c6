// Stand-in for the Windows Runtime class Windows.Globalization.Language, so DVDTamer.Ocr.Windows
// compiles off Windows. Only the members that project uses. On Windows the real API is used instead.
namespace Windows.Globalization;

/// <summary>A BCP-47 language, used to ask for an OCR engine in that language.</summary>
internal sealed class Language
{
    /// <summary>The language for a tag such as "en-US".</summary>
    public Language(string languageTag) { }
}
