using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// Something a button, key, cue or timer does, written as an object tagged by <c>type</c>.
/// </summary>
[JsonConverter(typeof(MenuActionConverter))]
public abstract class MenuAction
{
    /// <summary>The tag that tells the action apart in JSON; written first.</summary>
    [JsonPropertyName("type"), JsonPropertyOrder(-1)]
    public abstract string Type { get; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
