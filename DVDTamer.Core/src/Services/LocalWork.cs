using DVDTamer.Core.Ripping;

namespace DVDTamer.Core.Services;

/// <summary>
/// "Work locally then move" support: the source is read once into a local
/// cache, we run all our passes against it, and only the finished output is
/// sent to the (possibly network) destination.
/// </summary>
public static class LocalWork
{
    /// <summary>
    /// Always keep this much free beyond what a job needs, so it can't fill
    /// the disk. There's no setting for it — it's a safety net, not a choice.
    /// </summary>
    private const long Margin = 2147483648L;

    /// <summary>
    /// The configured temp root when it is set and local; otherwise a folder
    /// under the per-user local application data.
    /// </summary>
    public static string Root
    {
        get
        {
            // A blank value or a network path falls through to local application data, so the
            // cache never lives on a share.
            var tmp = SettingsService.Current.TempRoot;
            if (!string.IsNullOrEmpty(tmp) && !IsNetworkPath(tmp))
                return Path.Combine(tmp, "dvdtamer-local");
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "DVDTamer", "local");
        }
    }

    /// <summary>
    /// Local copies and staged output sit under separate subfolders, so cleaning up copies never
    /// touches staged job output.
    /// </summary>
    private static string DiscsRoot => Path.Combine(Root, "discs");
    private static string StagingRoot => Path.Combine(Root, "staging");

    /// <summary>A UNC path, or one on a mapped network drive.</summary>
    public static bool IsNetworkPath(string path)
    {
        // A leading double slash in either direction is treated as UNC without asking the drive,
        // so the check needs no network access.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal))
            return true; // lets us decide before touching the network

        try
        {
            // Relative paths are resolved first, so a relative temp root is judged by the drive it
            // really lands on.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) &&
                   new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // A path that can't be resolved or queried counts as local.
            return false;
        }
    }

    // ── Building a local copy ───────────────────────────────────────────────

    /// <summary>
    /// Where the local copy of <paramref name="source"/> lives: the source's
    /// full path mirrored under <see cref="DiscsRoot"/>, one safe folder name
    /// per path part.
    /// </summary>
    public static string CopyPathFor(string source)
    {
        // Trailing separators are trimmed so the same source with or without a final slash maps to
        // the same copy folder.
        var full = Path.GetFullPath(source).TrimEnd('\\', '/');

        // A drive letter loses its colon; a UNC path loses its leading slashes.
        var relative = full.StartsWith(@"\\", StringComparison.Ordinal) ||
                       full.StartsWith("//", StringComparison.Ordinal)
            ? full[2..]
            : full.Replace(":", "");
        // Each part is made a safe name on its own. For example, "D:\VIDEO_TS" becomes "D" and
        // "VIDEO_TS" under the discs folder.
        var parts = relative
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Naming.TextTools.SafeFileName(p, "_"));
        return Path.Combine([DiscsRoot, ..parts]);
    }

    /// <summary>Total bytes of a file, or of every file under a folder; 0 if neither exists.</summary>
    public static long SizeOf(string source)
    {
        // A single file is measured directly; a folder sums every file at any depth.
        if (File.Exists(source)) return new FileInfo(source).Length;
        if (!Directory.Exists(source)) return 0;
        return new DirectoryInfo(source)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length);
    }

    /// <summary>Free bytes on the drive holding <see cref="Root"/>, or null if it can't be told.</summary>
    public static long? FreeSpace()
    {
        try
        {
            // The root is created first so its drive can be queried even on the first run.
            Directory.CreateDirectory(Root);
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="bytes"/> fit with <see cref="Margin"/> to spare,
    /// or when the free space can't be determined.
    /// </summary>
    public static bool HasRoomFor(long bytes)
    {
        // A check that can't be made never blocks a copy. With 10 GB free, a 9 GB job fails the
        // check because of the 2 GB margin.
        if (FreeSpace() is long free)
            return free >= bytes + Margin;
        return true;
    }

    /// <summary>The loud part — callers nag about cost before calling this.</summary>
    public static async Task<string?> CopyDiscAsync(
        string source, IProgress<double>? progress, CancellationToken ct)
    {
        var target = CopyPathFor(source);

        // A single-file source copies to the mirrored path itself, while a folder keeps its inner
        // layout under that path.
        List<(string from, string to)> files = File.Exists(source)
            ? [(source, target)]
            : Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                .Select(f => (f, Path.Combine(target, Path.GetRelativePath(source, f))))
                .ToList();
        var sizes = files.Select(f => new FileInfo(f.from).Length).ToList();
        // Never 0: progress divides by this below, and a folder of zero-length
        // files would otherwise report NaN.
        var total = Math.Max(1L, sizes.Sum());
        // Files whose copy already matches by size and time are skipped, so an interrupted copy
        // resumes.
        var todo = files.Where((f, i) => !SameFile(f.from, f.to, sizes[i])).ToList();
        if (todo.Count == 0) return target; // already all here — a cancelled earlier run, say

        // Only the bytes still to copy have to fit.
        if (!HasRoomFor(todo.Sum(f => new FileInfo(f.from).Length))) return null;
        // Bytes already in place start the progress count, so a resumed copy doesn't restart at
        // zero.
        var done = sizes.Where((s, i) => SameFile(files[i].from, files[i].to, s)).Sum();

        foreach (var (from, to) in todo)
        {
            ct.ThrowIfCancellationRequested();
            // The running total is captured per file, so each file's progress callback adds its
            // own bytes to a fixed base.
            var before = done;
            await CopyFileAsync(from, to,
                new Progress<long>(n => progress?.Report((double)(before + n) / total)), ct);
            // The source length is added after each file rather than the reported count, so the
            // total stays exact if no final report arrives.
            done += new FileInfo(from).Length;
        }
        progress?.Report(1);
        return target;
    }

    /// <summary>
    /// Size AND modified time — size alone can't tell apart two different
    /// files of the same length, and the copy's timestamp is taken from the
    /// source rather than stamped at copy time, so it settles that.
    /// </summary>
    private static bool SameFile(string from, string to, long size)
    {
        var dst = new FileInfo(to);
        return dst.Exists && dst.Length == size &&
               dst.LastWriteTimeUtc == File.GetLastWriteTimeUtc(from);
    }

    private static async Task CopyFileAsync(
        string from, string to, IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Data goes to a ".partial" name first, so a crash never leaves a half-written file under
        // the real name, where SameFile could accept it.
        var partial = to + ".partial";
        try
        {
            await using (var src = new FileStream(from, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
            {
                // This 4 MB read buffer sets how often progress is reported.
                var buffer = new byte[4 * 1024 * 1024];
                long copied = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    copied += n;
                    progress?.Report(copied);
                }
            }
            // Stamped from the source right away, not at copy time, so
            // SameFile is what decides resume vs. re-copy from here on.
            File.SetLastWriteTimeUtc(partial, File.GetLastWriteTimeUtc(from));
            File.Move(partial, to, overwrite: true); // the only step that must never half-happen
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file and rethrows. A
            // failure to delete it doesn't hide the original error.
            try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    // ── Cleanup — only ever prunes what we put here ─────────────────────────

    public static bool IsLocalCopy(string path) => IsUnder(path, DiscsRoot);

    /// <summary>
    /// Never touches anything outside <see cref="DiscsRoot"/>; failures are
    /// logged, not thrown.
    /// </summary>
    public static void DeleteCopy(string path)
    {
        // Paths outside the discs folder are ignored silently, so a wrong path can never delete
        // library or source data.
        if (!IsLocalCopy(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            // Emptied parent folders are pruned upward but never past the discs folder.
            PruneEmpty(Path.GetDirectoryName(Path.GetFullPath(path)), DiscsRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RipLog.Write($"local copy: couldn't delete {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes whatever local copies are left under <see cref="DiscsRoot"/>,
    /// then the folders that end up empty.
    /// </summary>
    public static void CleanUpLeftovers()
    {
        var discs = DiscsRoot;
        if (!Directory.Exists(discs)) return;

        // The list is materialized before deleting so enumeration isn't disturbed; a locked file
        // is simply left behind.
        foreach (var file in Directory.EnumerateFiles(discs, "*", SearchOption.AllDirectories).ToList())
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        foreach (var dir in Directory.EnumerateDirectories(discs, "*", SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length)) // deepest first, so a parent is emptier when we look
            try
            {
                // Only folders that are already empty are removed; folders still holding locked
                // files stay.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    // ── Staging — where a local-source job writes, then moves out of ───────

    /// <summary>
    /// A fresh folder under the staging root for a job's output; it is moved
    /// to the destination at the end by <see cref="CopyBackAsync"/>.
    /// </summary>
    public static string NewStagingFolder()
    {
        // A timestamp plus six GUID hex digits keeps two jobs started in the same second apart.
        var folder = Path.Combine(StagingRoot,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Moves every file in <paramref name="staging"/> to the same relative
    /// place under <paramref name="destination"/>, then removes the staging
    /// folder. Returns where each file ended up, keyed by its full path
    /// inside <paramref name="staging"/>. A failed copy throws a
    /// <see cref="DestinationException"/>; files already moved stay moved.
    /// </summary>
    public static async Task<Dictionary<string, string>> CopyBackAsync(
        string staging, string destination,
        IProgress<(string file, double fraction)>? progress, CancellationToken ct)
    {
        var moved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing staging folder gives an empty result rather than an error.
        if (!Directory.Exists(staging)) return moved;

        var files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToList();
        var total = Math.Max(1L, files.Sum(f => new FileInfo(f).Length));
        long done = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(staging, file);
            var to = Path.Combine(destination, relative);
            var name = Path.GetFileName(file);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // The job log is appended to any existing log at the destination, so earlier runs'
                // entries are kept.
                if (name.Equals(RipQueueRunner.OutputLogName, StringComparison.OrdinalIgnoreCase))
                {
                    await File.AppendAllTextAsync(to, await File.ReadAllTextAsync(file, ct), ct);
                }
                else
                {
                    // Ignore files and bundles are replaced; anything else that
                    // already exists gets a free " (n)" name instead.
                    if (File.Exists(to) && !Replaceable(name)) to = FreeName(to);
                    var before = done;
                    await CopyFileAsync(file, to,
                        new Progress<long>(n => progress?.Report((relative, (double)(before + n) / total))), ct);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures are wrapped; the staged files stay, so the user can
                // recover them.
                throw new DestinationException(
                    $"Couldn't copy {relative} to {destination}: {ex.Message} The finished files are kept in {staging}.", ex);
            }
            // The key is the full staging path, matching the summary's contract, whatever form the
            // caller used.
            moved[Path.GetFullPath(file)] = to;
            done += new FileInfo(file).Length;
            // Each file is deleted from staging only after its copy succeeded. Failing to delete
            // it doesn't fail the move.
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // The staging folder is removed last and quietly; leftovers don't undo the moves already
        // made.
        try { Directory.Delete(staging, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return moved;
    }

    /// <summary>Plex's own filters and our bundles get rewritten; everything else doesn't.</summary>
    private static bool Replaceable(string name) =>
        name is ".plexignore" or ".ignore" || name.EndsWith(".ovmz", StringComparison.OrdinalIgnoreCase);

    private static string FreeName(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        int n = 2;
        string candidate;
        // Numbering starts at 2, so "a.mkv" becomes "a (2).mkv", then "a (3).mkv", until one is
        // free.
        do candidate = Path.Combine(folder, $"{stem} ({n++}){ext}");
        while (File.Exists(candidate));
        return candidate;
    }

    private static bool IsUnder(string path, string folder)
    {
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        var parent = Path.GetFullPath(folder).TrimEnd('\\', '/');
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // A separator must follow the prefix, so "discs2" isn't under "discs", and the folder
        // itself doesn't count as under itself.
        return full.Length > parent.Length && full.StartsWith(parent, comparison) &&
               (full[parent.Length] is '\\' or '/');
    }

    /// <summary>
    /// Removes empty folders upward from <paramref name="dir"/>, never going
    /// above <paramref name="stopAt"/> — that's how it stays local.
    /// </summary>
    private static void PruneEmpty(string? dir, string stopAt)
    {
        // The walk stops at the first folder that isn't empty or is outside stopAt, so it never
        // deletes stopAt itself.
        while (dir != null && IsUnder(dir, stopAt) && Directory.Exists(dir) &&
               !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir);
        }
    }
}
