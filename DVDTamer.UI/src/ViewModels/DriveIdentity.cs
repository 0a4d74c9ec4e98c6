namespace DVDTamer.UI.ViewModels;

/// <summary>
/// Tells the disc in an optical drive apart from the path it was opened by, so a queued disc
/// opened again as "D:\" or "D:\VIDEO_TS" comes back as itself.
/// </summary>
public static class DriveIdentity
{
    /// <summary>A key for the disc in the optical drive that holds the path; null for anything
    /// that isn't on a ready optical drive (folders, images).</summary>
    public static string? Key(string path)
    {
        static string Folder(string p) => p.EndsWith(Path.DirectorySeparatorChar) ? p : p + Path.DirectorySeparatorChar;
        var full = Folder(Path.GetFullPath(path));
        try
        {
            // The innermost drive wins, since on Linux "/" holds every mount point.
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(Folder(d.RootDirectory.FullName), OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            return drive is { DriveType: DriveType.CDRom, IsReady: true }
                ? $"{drive.Name}|{drive.VolumeLabel}|{drive.TotalSize}"
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
