using System.Runtime.InteropServices;

namespace DVDTamer.Core.Services;

/// <summary>
/// Plugin file names for the DVDNav navigation chain, with the library
/// extension of the running platform: ".dll" on Windows, ".dylib" on macOS,
/// ".so" elsewhere.
/// </summary>
public static class DvdNavPlugins
{
    /// <summary>
    /// The platform is checked on every read; these are properties, not cached values.
    /// </summary>
    public static string DvdNav =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "libdvdnav_plugin.dll"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)   ? "libdvdnav_plugin.dylib"
        : "libdvdnav_plugin.so";

    public static string DvdRead =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "libdvdread_plugin.dll"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)   ? "libdvdread_plugin.dylib"
        : "libdvdread_plugin.so";
}
