using DVDTamer.Core.Services;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// The stored name of the format to finish with: "mkv" (the ripper's own output), "builtin-mp4"
/// (DVD Tamer's small MP4), or "hb:&lt;preset name&gt;" (a HandBrake preset imported into DVD Tamer).
/// </summary>
public static class OutputFormats
{
    public const string Mkv = "mkv";
    public const string BuiltInMp4 = "builtin-mp4";
    public const string HandBrakePrefix = "hb:";

    public static string ForPreset(string presetName) => HandBrakePrefix + presetName;

    /// <summary>
    /// Null, empty and unknown formats fall back to mkv. A HandBrake preset that is no longer
    /// imported falls back to mp4 here, while CreateEncoder throws for it.
    /// </summary>
    public static string ExtensionFor(string format) => format switch
    {
        Mkv or "" or null => Mkv,
        BuiltInMp4 => "mp4",
        _ when format.StartsWith(HandBrakePrefix, StringComparison.Ordinal) =>
            HandBrakePresets.Find(format[HandBrakePrefix.Length..])?.Extension ?? "mp4",
        _ => Mkv,
    };

    /// <summary>
    /// The encoder to run after the ripper, or null when the ripper's own output is kept as it is.
    /// </summary>
    public static IFinalEncoder? CreateEncoder(string format)
    {
        // Null or empty means the ripper's MKV is kept, with no encoder.
        if (string.IsNullOrEmpty(format) || format == Mkv) return null;

        if (format == BuiltInMp4)
            return new FfmpegMp4Encoder(EncoderLocator.FindFfmpeg()
                ?? throw new ToolMissingException("ffmpeg", "The built-in MP4 output needs ffmpeg, which wasn't found."));

        // The preset is checked before HandBrakeCLI is looked up, so a missing preset is reported
        // even when HandBrakeCLI is also missing.
        if (format.StartsWith(HandBrakePrefix, StringComparison.Ordinal))
        {
            var name = format[HandBrakePrefix.Length..];
            var preset = HandBrakePresets.Find(name)
                ?? throw new InvalidDataException($"The HandBrake preset \"{name}\" isn't in the imported presets any more. Import them again (Tools menu).");

            return new HandBrakeEncoder(EncoderLocator.FindHandBrakeCli()
                ?? throw new ToolMissingException("HandBrakeCLI", "HandBrake presets are encoded with HandBrakeCLI, the command-line version of HandBrake, which wasn't found."),
                HandBrakePresets.ImportedFile, preset);
        }

        throw new InvalidDataException($"Unknown output format \"{format}\".");
    }
}

/// <summary>Some encodes ran but nothing worth keeping came out.</summary>
public sealed class EncodeException(string message) : Exception(message);
