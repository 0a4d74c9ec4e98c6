using System.Runtime.InteropServices;

namespace DVDTamer.Core.Services;

/// <summary>
/// Finds an installed VLC on each platform, or a local LibVLC runtime beside the app.
/// It also keeps a mirrored copy of VLC's plugins, with their cache, in step with the source.
/// </summary>
public static class VlcLocator
{
    /// <summary>
    /// Result of a lookup. When Found is false the three paths are null and only Message says why.
    /// </summary>
    public record VlcDiscoveryResult(
        bool Found,
        string? VlcRoot,
        string? PluginPath,
        string? LibPath,
        string Message);

    // Where a Windows install keeps them.
    private static readonly string[] WindowsSearchPaths =
    {
        @"C:\Program Files\VideoLAN\VLC",
        @"C:\Program Files (x86)\VideoLAN\VLC",
    };

    // Where a macOS install keeps them: the app bundle.
    private static readonly string[] MacSearchPaths =
    {
        "/Applications/VLC.app/Contents/MacOS",
        "/Applications/VLC.app/Contents/MacOS/plugins",
        "/Applications/VLC.app/Contents/Frameworks",
    };

    // And where their distributions do. Fedora keeps the plugins in its lib64.
    private static readonly string[] LinuxSearchPaths =
    {
        "/usr/lib/x86_64-linux-gnu/vlc",
        "/usr/lib/aarch64-linux-gnu/vlc",
        "/usr/lib/vlc",
        "/usr/lib64/vlc",
        "/usr/local/lib/vlc",
    };

    /// <summary>
    /// Whether LibVLC is borrowed from the system's VLC install rather than shipped.
    /// This is the case on every platform except Windows.
    /// </summary>
    public static bool UsesSystemLibVlc => !OperatingSystem.IsWindows();

    /// <summary>
    /// Whether VLC is there to borrow, and where its plugins are. When it is not, the
    /// message says why: VLC itself, its DVD plugins, or its library may be the missing piece.
    /// </summary>
    public static string? CheckSystemVlc(string? userOverride, out string problem)
    {
        // Order matters: each later check assumes the earlier one passed, so the message names the
        // first missing piece.
        var vlc = LocateVlc(userOverride);
        if (!vlc.Found || vlc.PluginPath is null)
        {
            problem = "VLC isn't installed.";
            return null;
        }
        if (!DvdNavChecker.PluginsPresent(vlc.PluginPath))
        {
            problem = "VLC is installed, but without its DVD plugins.";
            return null;
        }
        // A package of plugins without libvlc beside it is a broken install the filesystem
        // check passes. Ask whether the library is actually there, the way the process will.
        if (OperatingSystem.IsLinux() && !LibVlcLoads())
        {
            problem = "VLC's plugins are installed, but its library (libvlc) isn't.";
            return null;
        }
        // Empty problem with a non-null path is the success case; callers test the return value,
        // not the string.
        problem = "";
        return vlc.PluginPath;
    }

    /// <summary>Whether the dynamic loader will find libvlc, under either of its two names.</summary>
    private static bool LibVlcLoads()
    {
        // Try the versioned name first, then the plain one.
        foreach (var name in new[] { "libvlc.so.5", "libvlc.so" })
        {
            // Loading is the real test, since the loader follows its own search path, not the
            // directories scanned above.
            if (NativeLibrary.TryLoad(name, out var handle))
            {
                // The handle was only a probe, so it is released at once.
                NativeLibrary.Free(handle);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An installed VLC wins. Only when none is found is the runtime shipped under the app's own
    /// libvlc folder tried.
    /// </summary>
    public static VlcDiscoveryResult LocateVlcOrLocalRuntime(string? userOverride = null)
    {
        var discovered = LocateVlc(userOverride);
        if (discovered.Found)
        {
            return discovered;
        }

        // Only x64 identifiers are chosen, whatever the process architecture is.
        var rid = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "win-x64"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx-x64" : "linux-x64";
        var local = Path.Combine(AppContext.BaseDirectory, "libvlc", rid);
        var localPlugins = Path.Combine(local, "plugins");
        // The local runtime counts as found only when its plugins pass the DVD check; a bare
        // folder is not enough.
        return DvdNavChecker.PluginsPresent(localPlugins)
            ? new VlcDiscoveryResult(true, null, localPlugins, local, "Local LibVLC runtime already present.")
            : new VlcDiscoveryResult(false, null, null, null, "VLC not found and no local runtime present.");
    }

    /// <summary>
    /// Platforms are checked in turn, but only one matches at run time, so at most one search list
    /// is walked.
    /// </summary>
    public static VlcDiscoveryResult LocateVlc(string? userOverride = null)
    {
        // A user-supplied override wins if the directory exists.
        if (!string.IsNullOrWhiteSpace(userOverride) && Directory.Exists(userOverride))
        {
            // An override is accepted on existence alone, without any check that VLC is inside it.
            return BuildResult(userOverride, "User override path accepted.");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            foreach (var candidate in WindowsSearchPaths)
            {
                if (Directory.Exists(candidate))
                {
                    return BuildResult(candidate, "Found VLC via Windows search paths.");
                }
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            foreach (var candidate in MacSearchPaths)
            {
                if (Directory.Exists(candidate))
                {
                    return BuildResult(candidate, "Found VLC via macOS search paths.");
                }
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            foreach (var candidate in LinuxSearchPaths)
            {
                if (Directory.Exists(candidate))
                {
                    return BuildResult(candidate, "Found VLC via Linux search paths.");
                }
            }
        }

        return new VlcDiscoveryResult(false, null, null, null, "VLC not found.");
    }

    private static VlcDiscoveryResult BuildResult(string root, string message)
    {
        // When the root has no plugins subfolder, the root itself is taken as the plugin path, as
        // with the macOS plugins directory listed above.
        var pluginPath = Path.Combine(root, "plugins");
        return new VlcDiscoveryResult(
            Found: true,
            VlcRoot: root,
            PluginPath: Directory.Exists(pluginPath) ? pluginPath : root,
            LibPath: root,
            Message: message);
    }

    /// <summary>
    /// Mirror a VLC plugin tree into a target directory. Skip files that already match in
    /// size and mtime; don't blow away unchanged state on every call.
    /// </summary>
    public static void CopyDvdLibraries(string sourcePluginRoot, string targetPluginRoot)
    {
        if (!Directory.Exists(sourcePluginRoot)) return;

        Directory.CreateDirectory(targetPluginRoot);

        // Walk the source plugins tree and mirror it into the target.
        foreach (var srcDir in Directory.GetDirectories(sourcePluginRoot, "*", SearchOption.AllDirectories))
        {
            // Directories are made first, so empty ones are mirrored too, not only those with
            // files.
            var rel = Path.GetRelativePath(sourcePluginRoot, srcDir);
            Directory.CreateDirectory(Path.Combine(targetPluginRoot, rel));
        }

        foreach (var srcFile in Directory.GetFiles(sourcePluginRoot, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourcePluginRoot, srcFile);
            // plugins.dat is the scanner's cache, made against the source's own paths.
            // The target keeps its own cache instead of a copy of this one.
            if (rel.Equals(PluginCacheFile, StringComparison.OrdinalIgnoreCase)) continue;
            var dstFile = Path.Combine(targetPluginRoot, rel);
            var copy = false;

            if (!File.Exists(dstFile))
            {
                copy = true;
            }
            else
            {
                var srcInfo = new FileInfo(srcFile);
                var dstInfo = new FileInfo(dstFile);
                // A changed time with the same size still copies, since either one differing means
                // the file differs.
                if (srcInfo.Length != dstInfo.Length || srcInfo.LastWriteTimeUtc != dstInfo.LastWriteTimeUtc)
                {
                    copy = true;
                }
            }

            if (copy)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                // File.Copy does not keep the source's write time on every platform; where it does
                // not, the file copies again next call.
                File.Copy(srcFile, dstFile, overwrite: true);
            }
        }
    }

    // Kept beside the plugins it describes: the whole thing is then movable and
    // deletable as a unit.
    private const string PluginCacheFile = "plugins.dat";
    /// <summary>
    /// The stamp's name starts with the cache's name, so the signature's prefix filter leaves out
    /// both.
    /// </summary>
    private const string PluginCacheStamp = PluginCacheFile + ".dvdtamer";

    /// <summary>
    /// Whether the plugin cache no longer describes the plugins beside it, and so has to be
    /// rebuilt. It is stale when the cache or its stamp is missing, or when the stamp no
    /// longer matches the plugin files on disk.
    /// </summary>
    public static bool PluginCacheStale(string pluginRoot)
    {
        var stamp = Path.Combine(pluginRoot, PluginCacheStamp);
        // Short-circuit order keeps ReadAllText from running when the stamp is missing.
        return !File.Exists(Path.Combine(pluginRoot, PluginCacheFile))
            || !File.Exists(stamp)
            || File.ReadAllText(stamp) != PluginSignature(pluginRoot);
    }

    /// <summary>
    /// Only a cache that exists gets stamped; otherwise the cache stays stale on the next check.
    /// </summary>
    public static void MarkPluginCache(string pluginRoot)
    {
        if (File.Exists(Path.Combine(pluginRoot, PluginCacheFile)))
        {
            File.WriteAllText(Path.Combine(pluginRoot, PluginCacheStamp),
                PluginSignature(pluginRoot));
        }
    }

    /// <summary>Every file a plugin is made of, with its size and date.</summary>
    private static string PluginSignature(string pluginRoot)
    {
        // libvlccore.dll lives one directory up from the plugins, and a cache written
        // against a different libvlccore is just as stale, so it is signed too.
        var signed = Directory.GetFiles(pluginRoot, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith(PluginCacheFile, StringComparison.OrdinalIgnoreCase))
            .Append(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pluginRoot).TrimEnd(Path.DirectorySeparatorChar))
                                 ?? pluginRoot, "libvlccore.dll"))
            .Where(File.Exists)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => new FileInfo(f))
            .Select(f => $"{Path.GetRelativePath(pluginRoot, f.FullName)}|{f.Length}|{f.LastWriteTimeUtc.Ticks}");
        // Entries are sorted without regard to case and joined with newlines, so the same files
        // always give the same text, e.g. "x.dll|1024|638000000000000000".
        return string.Join("\n", signed);
    }
}
