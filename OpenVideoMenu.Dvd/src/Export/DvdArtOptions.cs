using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

// How a disc's menus are turned into menu art.
public sealed class DvdArtOptions
{
    /// <summary>
    /// Used by the art maker to decode menu video.
    /// </summary>
    public IMenuVideoDecoder? Decoder { get; init; }
    /// <summary>
    /// Defaults to every art kind; None skips art entirely.
    /// </summary>
    public MenuArtKinds Kinds { get; init; } = MenuArtKinds.All;
}
