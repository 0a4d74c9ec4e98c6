using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>Operations forbidden over a stretch of a media (a DVD cell's user-operation mask).</summary>
public sealed record ProhibitWindow
{
    /// <summary>Seconds into the media.</summary>
    public double From { get; set; }

    /// <summary>Seconds the window ends at; the media's end when null.</summary>
    public double? To { get; set; }

    /// <summary>The forbidden operations, names from <see cref="PlayerState.Prohibitions"/>.</summary>
    public List<string> Ops { get; set; } = [];

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>Prints the operations themselves, since play effects compare windows by this text.</summary>
    public override string ToString() => $"ProhibitWindow {{ From = {From}, To = {To}, Ops = [{string.Join(", ", Ops)}] }}";
}
