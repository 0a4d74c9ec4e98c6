namespace DVDTamer.UI.Controls;

using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DVDTamer.Core.Imaging;
using DVDTamer.Core.Models;
using DVDTamer.Playback;
using LibVLCSharp.Shared;

/// <summary>
/// <see cref="Image"/> being driven frame-by-frame by a <see cref="MediaPlayer"/>, for embedding
/// another Avalonia control that replaces VideoView — whose native X11 child window makes
/// Avalonia's in-process screenshot capture a black rectangle (https://github.com/AvaloniaUI/Avalonia/issues/8145).
///
/// LibVLC's vmem video output is used: its format callback fixes the frame size and pitch before
/// playback starts, its lock/unlock callbacks hand libvlc a stable native buffer to decode into,
/// and its display callback signals that a frame is ready. The frame is then marshalled into a
/// <see cref="WriteableBitmap"/> on the UI thread (WriteableBitmap is not thread-safe, and the
/// display callback runs on libvlc's decode thread), so rendering captures it
/// whether or not there is a real screen.
///
/// VLC_CODEC_RV32 is BGRA byte-order, which matches Avalonia's Bgra8888 <see cref="WriteableBitmap"/>.
/// </summary>
public sealed class VlcImageView : UserControl
{
	/// <summary>The player whose video output is rendered here; attaches/detaches the callbacks.</summary>
	public static readonly StyledProperty<MediaPlayer?> MediaPlayerProperty =
		AvaloniaProperty.Register<VlcImageView, MediaPlayer?>(nameof(MediaPlayer));

	/// <inheritdoc cref="Image.Stretch"/>
	public static readonly StyledProperty<Stretch> VideoStretchProperty =
		AvaloniaProperty.Register<VlcImageView, Stretch>(nameof(VideoStretch), Stretch.Fill);

	private readonly object _bufferLock = new();
	// Held by libvlc between its lock and unlock callbacks, and by the copies out of the buffer,
	// which take it before _bufferLock.
	private readonly SemaphoreSlim _frameGate = new(1, 1);
	private readonly Image _image;

	private MediaPlayer? _attached;
	private nint _nativeBuffer;
	private uint _width, _height, _pitch;
	private bool _hasFrame;
	private WriteableBitmap? _bitmap;

	// Held alongside the unmanaged function pointers they're turned into; they're GC roots as well,
	// since libvlc invokes them long after Attach returns.
	private MediaPlayer.LibVLCVideoFormatCb? _formatCb;
	private MediaPlayer.LibVLCVideoCleanupCb? _cleanupCb;
	private MediaPlayer.LibVLCVideoLockCb? _lockCb;
	private MediaPlayer.LibVLCVideoUnlockCb? _unlockCb;
	private MediaPlayer.LibVLCVideoDisplayCb? _displayCb;

	static VlcImageView()
	{
		MediaPlayerProperty.Changed.AddClassHandler<VlcImageView>(static (view, e) =>
			view.OnMediaPlayerChanged(e.NewValue as MediaPlayer));

		VideoStretchProperty.Changed.AddClassHandler<VlcImageView>(static (view, e) =>
			view._image.Stretch = (Stretch)e.NewValue!);
	}

	public MediaPlayer? MediaPlayer
	{
		get => GetValue(MediaPlayerProperty);
		set => SetValue(MediaPlayerProperty, value);
	}

	public Stretch VideoStretch
	{
		get => GetValue(VideoStretchProperty);
		set => SetValue(VideoStretchProperty, value);
	}

	/// <summary>Fired once, on the UI thread, when libvlc (re)configures the video output for a new media item.</summary>
	public event Action<int, int>? FrameSizeChanged;

	public VlcImageView()
	{
		_image = new Image { Stretch = Stretch.Fill, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch };
		Content = _image;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		if (_attached is not null)
		{
			Detach(_attached);
			_attached = null;
		}

		base.OnDetachedFromVisualTree(e);
	}

	private void OnMediaPlayerChanged(MediaPlayer? player)
	{
		if (_attached is not null)
		{
			Detach(_attached);
			_attached = null;
		}

		// Set before Attach so a later detach or unload releases the player even if its callbacks
		// are only partly set.
		_attached = player;

		if (player is not null)
			Attach(player);
	}

	/// <summary>
	/// Forces libvlc's RV32 format regardless of what the decoder produced, so the frame buffer
	/// always matches the Bgra8888 <see cref="WriteableBitmap"/>.
	/// </summary>
	private void Attach(MediaPlayer player)
	{
		_formatCb = OnFormat;
		_cleanupCb = OnCleanup;
		_lockCb = OnLock;
		_unlockCb = OnUnlock;
		_displayCb = OnDisplay;

		player.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
		player.SetVideoCallbacks(_lockCb, _unlockCb, _displayCb);
	}

	private void Detach(MediaPlayer player)
	{
		// Failures while unhooking the callbacks are ignored so the buffer is still freed.
		try
		{
			// Video callbacks are cleared before the format callbacks, and the buffer is freed
			// only afterwards.
			player.SetVideoCallbacks(null, null, null);
			player.SetVideoFormatCallbacks(null, null);
		}
		catch { }

		FreeBuffer();
	}

	// libvlc invokes these on its own threads (the display callback on the decode thread); they
	// must not touch Avalonia controls. They only marshal between the native buffer and managed
	// state protected by _bufferLock — _image and _bitmap are handed off to the UI thread via Post.

	private uint OnFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
	{
		// The chroma buffer holds a four-character code; overwriting it here is what makes libvlc
		// convert every source into RV32.
		Marshal.WriteByte(chroma, 0, (byte)'R');
		Marshal.WriteByte(chroma, 1, (byte)'V');
		Marshal.WriteByte(chroma, 2, (byte)'3');
		Marshal.WriteByte(chroma, 3, (byte)'2');

		// Four bytes per pixel for RV32 with no row padding, so a 720-wide frame gets a pitch of
		// 2880 bytes and lines equals the frame height.
		pitches = width * 4;
		lines = height;

		AllocateBuffer(width, height, pitches);

		// Returning a nonzero count tells libvlc the format was accepted; it is the number of
		// picture buffers, and only one buffer is ever allocated.
		return 1;
	}

	private void OnCleanup(ref nint opaque) => FreeBuffer();

	private nint OnLock(nint opaque, nint planes)
	{
		// Writes the single plane pointer libvlc decodes into; the null return means no
		// per-picture identifier is passed on to unlock or display.
		_frameGate.Wait();
		Marshal.WriteIntPtr(planes, _nativeBuffer);
		return IntPtr.Zero;
	}

	private void OnUnlock(nint opaque, nint picture, nint planes) => _frameGate.Release();

	private void OnDisplay(nint opaque, nint picture)
	{
		lock (_bufferLock)
			_hasFrame = true;

		// Each displayed frame queues one copy; when the UI thread lags, several queued copies all
		// read the newest buffer contents.
		Dispatcher.UIThread.Post(CopyBufferToBitmap);
	}

	private void AllocateBuffer(uint width, uint height, uint pitch)
	{
		// pitch * height is computed in uint and cast to int, so a frame larger than int.MaxValue
		// bytes wraps instead of failing; e.g. 1920x1080 gives 7680 * 1080 = 8294400 bytes.
		int bufferSize = (int)(pitch * height);

		lock (_bufferLock)
		{
			// A new format can arrive while a previous buffer is still held, so the old allocation
			// is released under the same lock before it is replaced.
			FreeBufferLocked();

			_nativeBuffer = Marshal.AllocHGlobal(bufferSize);
			_width = width;
			_height = height;
			_pitch = pitch;
			// Clearing the flag stops captures from reading a freshly allocated buffer that
			// nothing has decoded into yet.
			_hasFrame = false;
		}

		int w = (int)width;
		int h = (int)height;

		// The bitmap is rebuilt on the UI thread with the size captured here, so a display post
		// queued before this one may still find the old bitmap.
		Dispatcher.UIThread.Post(() =>
		{
			_bitmap?.Dispose();
			_bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
			_image.Source = _bitmap;
			FrameSizeChanged?.Invoke(w, h);
		});
	}

	private void FreeBuffer()
	{
		lock (_bufferLock)
			FreeBufferLocked();
	}

	private void FreeBufferLocked()
	{
		if (_nativeBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(_nativeBuffer);
			_nativeBuffer = IntPtr.Zero;
		}

		_hasFrame = false;
	}

	private unsafe void CopyBufferToBitmap()
	{
		// Read once so a bitmap swapped by a later size change is not picked up partway through
		// the copy.
		var bmp = _bitmap;
		if (bmp is null)
			return;

		_frameGate.Wait();
		try
		{
			lock (_bufferLock)
			{
				// The buffer may already be freed by cleanup or detach by the time this posted copy
				// runs.
				if (_nativeBuffer == IntPtr.Zero)
					return;

				// A copy queued before a size change may still hold the old bitmap; it is skipped until
				// the bitmap matching the current buffer is in place.
				if (bmp.PixelSize.Width != (int)_width || bmp.PixelSize.Height != (int)_height)
					return;

				// The bitmap lock is taken inside the buffer lock, so the decoder cannot reallocate
				// the source during the copy.
				using var framebuffer = bmp.Lock();

				int srcPitch = (int)_pitch;
				int height = (int)_height;
				nint src = _nativeBuffer;
				nint dst = framebuffer.Address;

				// Equal strides allow one bulk copy; otherwise the narrower copy uses the source pitch
				// per row.
				if (framebuffer.RowBytes == srcPitch)
				{
					long total = (long)srcPitch * height;
					System.Buffer.MemoryCopy((void*)src, (void*)dst, total, total);
				}
				else
				{
					// Destination rows are not contiguous with the source — copy them one at a time.
					for (int y = 0; y < height; y++)
						System.Buffer.MemoryCopy((void*)(src + y * srcPitch), (void*)(dst + y * framebuffer.RowBytes), srcPitch, srcPitch);
				}
			}
		}
		finally
		{
			_frameGate.Release();
		}

		_image.InvalidateVisual();
	}

	/// <summary>
	/// Snapshots the current frame as a PNG on a background thread; null when no frame is available.
	/// </summary>
	public Task<MenuImage?> CaptureCurrentFrameAsync() => Task.Run(() =>
	{
		try
		{
			byte[]? bytes;
			int w, h;

			_frameGate.Wait();
			try
			{
				lock (_bufferLock)
				{
					// Both checks are needed: the buffer exists from format time, but _hasFrame only
					// turns true after the first display.
					if (!_hasFrame || _nativeBuffer == nint.Zero)
						return null;

					w = (int)_width;
					h = (int)_height;
					if (w <= 0 || h <= 0)
						return null;

					// Output rows are tightly packed at four bytes per pixel, whatever pitch libvlc
					// used.
					int dstPitch = w * 4;
					int srcPitch = (int)_pitch;
					bytes = new byte[dstPitch * h];

					if (srcPitch == dstPitch)
					{
						Marshal.Copy(_nativeBuffer, bytes, 0, bytes.Length);
					}
					else
					{
						for (int row = 0; row < h; row++)
							Marshal.Copy(_nativeBuffer + row * srcPitch, bytes, row * dstPitch, dstPitch);
					}
				}
			}
			finally
			{
				_frameGate.Release();
			}

			// PNG encoding runs outside the lock so the decode thread is not blocked on it.
			return new MenuImage
			{
				Bytes = new BgraImage(w, h, bytes).ToPng(),
				Width = w,
				Height = h,
			};
		}
		catch (Exception)
		{
			// Any failure, including encoding, is reported the same way as having no frame.
			return null;
		}
	});

	/// <summary>
	/// The last decoded frame as raw BGRA pixel bytes, or null when no frame has been displayed yet.
	/// </summary>
	public RawFrame? CaptureRawFrame()
	{
		_frameGate.Wait();
		try
		{
			lock (_bufferLock)
			{
				if (!_hasFrame || _nativeBuffer == IntPtr.Zero || _width == 0 || _height == 0)
					return null;

				int w = (int)_width, h = (int)_height;
				int rowBytes = w * 4;
				int srcPitch = (int)_pitch;
				byte[] bytes = new byte[rowBytes * h];

				if (srcPitch == rowBytes)
				{
					Marshal.Copy(_nativeBuffer, bytes, 0, bytes.Length);
				}
				else
				{
					for (int y = 0; y < h; y++)
						Marshal.Copy(_nativeBuffer + y * srcPitch, bytes, y * rowBytes, rowBytes);
				}

				return new RawFrame(bytes, w, h);
			}
		}
		finally
		{
			_frameGate.Release();
		}
	}
}
