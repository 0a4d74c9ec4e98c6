using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>How a button looks in one state (normal, selected, activated).</summary>
public sealed class ButtonState
{
    public string? Image { get; set; }
    public Rect? Rect { get; set; }
    public string? TextColor { get; set; }
    public string? Fill { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
