using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using DVDTamer.Core;

namespace DVDTamer.Playback;

/// <summary>
/// A libVLC instance that renders video frames into a memory buffer instead
/// of a window — zero UI involvement, so it runs on a build server or in a
/// container with no display attached.
///
/// Uses libVLC's video callbacks: we ask for RV32 (4 bytes per pixel),
/// libVLC reports the frame size, we allocate a matching buffer, and it
/// copies every decoded picture straight into it. Because all of this is
/// plain in-process memory, `Capture()` can safely snapshot the buffer at
/// any moment.
/// </summary>
public sealed class HeadlessPlayer : IDisposable
{
    private readonly object _lock = new();
    // Held by libVLC between its lock and unlock callbacks, and by Capture while copying.
    private readonly SemaphoreSlim _frameGate = new(1, 1);
    private nint _buffer;
    private uint _w, _h;
    private long _frames;

    private readonly LibVLC _vlc;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb _format;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoCleanupCb _cleanup;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb _lockCb;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoUnlockCb _unlock;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb _display;

    public MediaPlayer Player { get; }

    public HeadlessPlayer()
    {
        // Nothing rendered here should ever be heard or shown.
        _vlc = new LibVLC("--no-audio", "--no-osd", "--quiet", "--no-video-title-show");
        Player = new MediaPlayer(_vlc);

        // The callbacks are held in fields so the garbage collector cannot
        // reclaim them while libVLC still calls into them.
        _format = OnFormat;
        _cleanup = (ref nint _) => { };
        _lockCb = (_, planes) =>
        {
            // One plane only: libVLC decodes every picture directly into the current shared
            // buffer.
            _frameGate.Wait();
            Marshal.WriteIntPtr(planes, _buffer);
            return IntPtr.Zero;
        };
        _unlock = (_, _, _) => _frameGate.Release();
        // Interlocked because the display callback runs on libVLC's thread while Capture reads the
        // count.
        _display = (_, _) => Interlocked.Increment(ref _frames);

        Player.SetVideoFormatCallbacks(_format, _cleanup);
        Player.SetVideoCallbacks(_lockCb, _unlock, _display);
    }

    private uint OnFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        // The four-character chroma code RV32 asks libVLC for 32-bit pixels, which is what the
        // width * 4 pitch below assumes.
        Marshal.WriteByte(chroma, 0, (byte)'R');
        Marshal.WriteByte(chroma, 1, (byte)'V');
        Marshal.WriteByte(chroma, 2, (byte)'3');
        Marshal.WriteByte(chroma, 3, (byte)'2');
        pitches = width * 4;
        lines = height;
        lock (_lock)
        {
            if (_buffer != 0)
            {
                Marshal.FreeHGlobal(_buffer);
            }

            // Size must equal pitches * lines set above, or libVLC writes past the buffer. A
            // format change swaps in a fresh buffer, so older frames are never kept.
            _buffer = Marshal.AllocHGlobal((int)width * (int)height * 4);
            _w = width;
            _h = height;
            // Resetting the count makes Capture return null until a frame of the new size has been
            // displayed.
            _frames = 0;
        }
        return 1; // returning 0 aborts playback entirely
    }

    /// <summary>
    /// Open and start playback. `path` may be a disc image or a DVD-Video
    /// folder; it is opened through libVLC's `dvd:///` access.
    /// </summary>
    public void Play(string path)
    {
        using var media = new Media(_vlc, DvdMrl(path), FromType.FromLocation);
        Player.Play(media);
    }

    public static string DvdMrl(string path)
    {
        string full = Path.GetFullPath(path);
        string inner = OperatingSystem.IsWindows() ? full.Replace('/', '\\') : full;
        return "dvd:///" + inner;
    }

    /// <summary>
    /// Copy the current frame out of libVLC's memory buffer. This is a plain
    /// in-process memory copy — unlike a screen grab, no system API is
    /// involved, so OS screenshot protection has nothing to block.
    /// </summary>
    public RawFrame? Capture()
    {
        lock (_lock)
        {
            // Null until at least one frame has been displayed since the last format change.
            if (_buffer == 0 || _frames == 0 || _w == 0)
            {
                return null;
            }

            // The pixel count is recomputed from the stored size so the copy matches the buffer
            // allocated in OnFormat.
            var pixels = new byte[(int)_w * (int)_h * 4];
            _frameGate.Wait();
            try { Marshal.Copy(_buffer, pixels, 0, pixels.Length); }
            finally { _frameGate.Release(); }
            return new RawFrame(pixels, (int)_w, (int)_h);
        }
    }

    public void Dispose()
    {
        // Stop failures are swallowed so disposal still frees native resources.
        try { Player.Stop(); } catch { }
        Player.Dispose();
        _vlc.Dispose();
        // The buffer is freed only after the player and libVLC are disposed, so no callback can
        // still write into it.
        lock (_lock)
        {
            if (_buffer != 0)
            {
                Marshal.FreeHGlobal(_buffer);
            }

            _buffer = 0;
        }
    }
}
