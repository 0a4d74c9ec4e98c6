/*
 * Writes elapsed-time-stamped messages to a per-disc file under the local application data logs
 * folder and echoes each line to an optional callback. Opening overwrites any earlier log of that
 * name. If opening fails with an IOException, lines still reach the echo. Write and Dispose lock
 * the same instance.
 */
using System.Text;

namespace DVDTamer.Playback;

/// <summary>File log for the sync scout, so the navigation sequence can be studied after
/// the fact.</summary>
public sealed class ScoutLog : IDisposable
{
    private readonly StreamWriter? _file;
    private readonly Action<string>? _echo;

    public string FilePath { get; }

    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public ScoutLog(string source, Action<string>? echo = null)
    {
        _echo = echo;
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DVDTamer", "logs");
            Directory.CreateDirectory(root);
            // Joins the parent folder name and the file stem, so /x/VIDEO_TS/VIDEO_TS.IFO gives
            // VIDEO_TS-VIDEO_TS before SafeFileName.
            var name = DVDTamer.Core.Naming.TextTools.SafeFileName(
                Path.GetFileName(Path.GetDirectoryName(source) ?? "") + "-" + Path.GetFileNameWithoutExtension(source), "disc");
            FilePath = Path.Combine(root, $"scout-{name}.log");
            _file = new StreamWriter(FilePath, false, new UTF8Encoding(false)) { AutoFlush = true };
            _file.WriteLine($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss} {source}");
        }
        catch (IOException) { _file = null; }
    }

    public void Write(string message)
    {
        // Minutes, seconds and tenths since construction, such as 01:05.3. The minutes wrap after
        // an hour.
        var line = $"{_clock.Elapsed:mm\\:ss\\.f} {message}";
        lock (this)
            try { _file?.WriteLine(line); }
            catch (IOException) { }
        _echo?.Invoke(line);
    }

    public void Dispose()
    {
        lock (this) _file?.Dispose();
    }
}
