namespace OpenVideoMenu.Dvd.IO;

/// <summary>
/// The files of one DVD, whatever holds them (a VIDEO_TS folder, a disc root or drive, an ISO
/// image), so the IFO and VOB readers work the same on all of them.
/// </summary>
/// <remarks>Paths are rooted at the disc and use backslashes, as in <c>\VIDEO_TS\VTS_01_0.IFO</c>;
/// names compare without regard to case.</remarks>
public interface IDvdFileSystem : IDisposable
{
    /// <summary>Whether the disc holds this file, so a missing IFO can fall back to its BUP.</summary>
    bool FileExists(string path);

    /// <summary>Opens a file of the disc for reading; the caller disposes the stream.</summary>
    Stream OpenRead(string path);

    /// <summary>The disc's volume label when the source has one, for naming the disc.</summary>
    string? VolumeLabel { get; }
}
