using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>The coordinate space of a menu or overlay, so rectangles scale to any screen.</summary>
public sealed class Canvas
{
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>The display aspect the canvas is shown at, when not square-pixel.</summary>
    public Aspect? Aspect { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
