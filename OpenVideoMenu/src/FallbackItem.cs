using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>One entry of the plain list: its name and what choosing it does.</summary>
public sealed class FallbackItem
{
    public string Label { get; set; } = "";
    public MenuAction Action { get; set; } = null!;

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
