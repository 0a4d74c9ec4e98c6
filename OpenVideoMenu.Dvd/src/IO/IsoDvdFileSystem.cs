using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Udf;

namespace OpenVideoMenu.Dvd.IO;

/// <summary>
/// A disc image (.iso) read in place: through its UDF file system, which every DVD-Video has, or
/// through ISO 9660 when an image carries only that.
/// </summary>
public sealed class IsoDvdFileSystem : IDvdFileSystem
{
    private readonly Stream _image;
    private readonly DiscFileSystem _fs;

    /// <summary>Opens the image at <paramref name="path"/>.</summary>
    /// <exception cref="Structure.DvdFormatException">The file holds neither a UDF nor an ISO 9660 file system.</exception>
    public IsoDvdFileSystem(string path)
    {
        _image = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        try
        {
            if (UdfReader.Detect(_image)) _fs = new UdfReader(_image);
            else if (CDReader.Detect(_image)) _fs = new CDReader(_image, true);
            else throw new Structure.DvdFormatException($"'{path}' is not a DVD image: it has no UDF or ISO 9660 file system.");
        }
        catch
        {
            _image.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public bool FileExists(string path) => Find(path) is not null;

    /// <inheritdoc />
    public Stream OpenRead(string path) =>
        Find(path) is { } found
            ? _fs.OpenFile(found, FileMode.Open, FileAccess.Read)
            : throw new FileNotFoundException($"{path} is not on the disc.", path);

    /// <inheritdoc />
    public string? VolumeLabel => string.IsNullOrWhiteSpace(_fs.VolumeLabel) ? null : _fs.VolumeLabel.Trim();

    /// <summary>The image's own spelling of a disc path, matched without regard to case.</summary>
    private string? Find(string path)
    {
        if (_fs.FileExists(path)) return path;
        var parts = path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0 or > 2) return null;
        var folder = parts.Length == 1 ? "\\"
            : _fs.GetDirectories("\\").FirstOrDefault(d => d.Trim('\\').Equals(parts[0], StringComparison.OrdinalIgnoreCase));
        // ISO 9660 names end in a version (";1"), which the disc path leaves out.
        return folder is null ? null : _fs.GetFiles(folder).FirstOrDefault(f =>
            f[(f.LastIndexOf('\\') + 1)..].Split(';')[0].Equals(parts[^1], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Closes the image.</summary>
    public void Dispose()
    {
        (_fs as IDisposable)?.Dispose();
        _image.Dispose();
    }
}
