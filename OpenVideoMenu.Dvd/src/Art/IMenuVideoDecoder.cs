using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>Decodes a menu cell's MPEG-2 program stream into the files a player shows, so the art maker needs no codec of its own.</summary>
public interface IMenuVideoDecoder
{
    /// <summary>One picture of the cell as an image; a null time lets the decoder pick the frame.</summary>
    Task<DecodeResult> StillAsync(string vob, string outImage, double? atSeconds, CancellationToken ct);

    /// <summary>The cell's motion (and sound) as an MP4 clip shown at the menu's display aspect.</summary>
    Task<DecodeResult> ClipAsync(string vob, string outMp4, VideoAttributes video, CancellationToken ct);

    /// <summary>The cell's sound alone, for still menus with music.</summary>
    Task<DecodeResult> AudioAsync(string vob, string outM4a, CancellationToken ct);
}
