using System.Text;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// The program's running log of rips, copies and encodes, one time-stamped line each, so a failed
/// rip can be studied after the window is closed. Logging never fails the work it describes.
/// </summary>
public static class RipLog
{
    private static readonly object Gate = new();

    /// <summary>The log file, beside the other logs (the scout's) under the local application data.</summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "DVDTamer", "logs", "rip.log");

    /// <summary>Appends one line; IO errors are swallowed, so a full or read-only disk can't stop a rip.</summary>
    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}",
                    new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
