namespace OpenVideoMenu.Dvd.IO;

/// <summary>
/// A disc on the local file system: a VIDEO_TS folder, the folder holding it (a disc root or a
/// copy of one) or a mounted drive. Names are matched without regard to case, since copies made
/// on Linux often have lower-case names.
/// </summary>
public sealed class FolderDvdFileSystem : IDvdFileSystem
{
    private readonly string _videoTs;
    private readonly string _root;

    /// <summary>Opens the disc in <paramref name="folder"/>, which is either the VIDEO_TS folder itself
    /// or a folder that holds one.</summary>
    /// <exception cref="Structure.DvdFormatException">The folder holds no VIDEO_TS folder.</exception>
    public FolderDvdFileSystem(string folder)
    {
        var full = Path.GetFullPath(folder);
        if (IsVideoTs(full))
        {
            _videoTs = full;
            _root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(full)) ?? full;
        }
        else
        {
            _videoTs = Directory.EnumerateDirectories(full)
                           .FirstOrDefault(d => Path.GetFileName(d).Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase))
                       ?? throw new Structure.DvdFormatException($"'{folder}' is not a DVD: it has no VIDEO_TS folder.");
            _root = full;
        }
    }

    /// <summary>A folder counts as VIDEO_TS by its name or by holding VIDEO_TS.IFO/BUP.</summary>
    private static bool IsVideoTs(string folder) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)).Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase)
        || Directory.EnumerateFiles(folder).Any(f => Path.GetFileName(f) is var n
            && (n.Equals("VIDEO_TS.IFO", StringComparison.OrdinalIgnoreCase) || n.Equals("VIDEO_TS.BUP", StringComparison.OrdinalIgnoreCase)));

    /// <inheritdoc />
    public bool FileExists(string path) => Resolve(path) is { } f && File.Exists(f);

    /// <inheritdoc />
    public Stream OpenRead(string path) =>
        Resolve(path) is { } f
            ? new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16)
            : throw new FileNotFoundException($"{path} is not on the disc.", path);

    /// <summary>The label of the drive when the folder is a drive's (or mount point's) root; a plain folder has none.</summary>
    public string? VolumeLabel
    {
        get
        {
            try
            {
                var drive = DriveInfo.GetDrives().FirstOrDefault(d =>
                    Path.TrimEndingDirectorySeparator(d.RootDirectory.FullName) == Path.TrimEndingDirectorySeparator(_root));
                if (drive is not { IsReady: true }) return null;
                // Off Windows a drive has no label of its own; desktops mount discs at a folder named after it.
                var label = OperatingSystem.IsWindows() ? drive.VolumeLabel : Path.GetFileName(Path.TrimEndingDirectorySeparator(_root));
                return label.Length > 0 ? label : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>The local file for a disc path such as <c>\VIDEO_TS\VTS_01_1.VOB</c>, or null.</summary>
    private string? Resolve(string path)
    {
        var parts = path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var dir = parts.Length > 1 && parts[0].Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) ? _videoTs : _root;
        var start = parts.Length > 1 && dir == _videoTs ? 1 : 0;
        for (var i = start; i < parts.Length - 1; i++)
        {
            dir = Directory.EnumerateDirectories(dir).FirstOrDefault(d => Path.GetFileName(d).Equals(parts[i], StringComparison.OrdinalIgnoreCase))!;
            if (dir is null) return null;
        }
        var exact = Path.Combine(dir, parts[^1]);
        if (File.Exists(exact)) return exact;
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).FirstOrDefault(f => Path.GetFileName(f).Equals(parts[^1], StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>Nothing is held open between reads.</summary>
    public void Dispose() { }
}
