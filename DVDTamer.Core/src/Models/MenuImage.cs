/*
 * Mutable holder for a width, a height and a raw byte buffer.
 */
namespace DVDTamer.Core.Models;

public sealed class MenuImage
{
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public byte[] Bytes { get; set; } = [];
}
