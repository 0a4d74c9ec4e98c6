using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

internal sealed class CueConverter : JsonConverter<Cue>
{
    /// <summary>
    /// An object with "at" is a point cue, one with "from" or "to" an overlay: the same rule the
    /// validator applies.
    /// </summary>
    public override Cue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind is JsonValueKind.Object)
        {
            if (root.TryGetProperty("at", out _)) return root.Deserialize<PointCue>(options)!;
            if (root.TryGetProperty("from", out _) || root.TryGetProperty("to", out _))
                return root.Deserialize<Overlay>(options)!;
        }
        throw new JsonException("A cue is a point cue {at, action} or an overlay {from, to, canvas, buttons}.");
    }

    /// <summary>Serializing by runtime type writes the subclass's members and does not come back here.</summary>
    public override void Write(Utf8JsonWriter writer, Cue value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
