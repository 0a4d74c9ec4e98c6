using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A button's place when a wide picture is shown letterboxed or pan-and-scan on a 4:3 screen.</summary>
public sealed class AltRects
{
    public Rect? Letterbox { get; set; }
    public Rect? Panscan { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
