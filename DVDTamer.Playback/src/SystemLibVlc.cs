using System.Reflection;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace DVDTamer.Playback;

/// <summary>Resolves libvlc and libvlccore by the versioned sonames a stock Linux
/// package ships, falling back to the bare <c>.so</c> names.</summary>
public static class SystemLibVlc
{
    private static int _registered;

    public static void UseVersionedNames()
    {
        // The resolver is registered at most once per process, and only on Linux.
        if (!OperatingSystem.IsLinux() || Interlocked.Exchange(ref _registered, 1) == 1) return;
        try { NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, Resolve); }
        // A resolver may already be set for this assembly.
        catch (InvalidOperationException) { }
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        var candidates = name switch
        {
            "libvlc" => new[] { "libvlc.so.5", "libvlc.so" },
            "libvlccore" => new[] { "libvlccore.so.9", "libvlccore.so" },
            _ => Array.Empty<string>(),
        };
        foreach (var candidate in candidates)
            if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
        // Zero sends the load back to the runtime's default probing, including for any library
        // other than these two.
        return nint.Zero;
    }
}
