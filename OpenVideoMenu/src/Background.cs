using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>What is shown and heard behind a menu's buttons.</summary>
public sealed class Background
{
    public string? Image { get; set; }
    public string? Color { get; set; }
    public LoopingMedia? Video { get; set; }
    public LoopingMedia? Audio { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
