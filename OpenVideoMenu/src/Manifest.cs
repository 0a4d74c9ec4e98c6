using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// The root document of an OpenVideoMenu: the media, the menus over them, and the named actions
/// and variables they share. It is the model a player runs and an exporter writes.
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// One set of options for every read and write, so JSON names, omitted nulls and the strict
    /// whole-number reading stay the same wherever a manifest, action or session is serialized.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new WholeNumberConverter() },
    };

    /// <summary>Marks the file as an OpenVideoMenu, so other JSON is told apart.</summary>
    public string Format { get; set; } = "openvideomenu";

    /// <summary>The spec version the manifest was written for, so readers can refuse a newer one.</summary>
    public string Version { get; set; } = "1.0";

    /// <summary>The work the menus belong to.</summary>
    public Title Title { get; set; } = new();

    /// <summary>Where the menus came from, for provenance.</summary>
    public Source? Source { get; set; }

    /// <summary>Every playable media by id; actions and play items name them.</summary>
    public Dictionary<string, MediaEntry> Media { get; set; } = [];

    /// <summary>The menus by id; none for a manifest that only lists media.</summary>
    public Dictionary<string, Menu>? Menus { get; set; }

    /// <summary>The menu shown on start and on the menu and title keys.</summary>
    public string? RootMenu { get; set; }

    /// <summary>What runs on start instead of opening the root menu.</summary>
    public MenuAction? FirstPlay { get; set; }

    /// <summary>The plain list a player without menu support shows instead.</summary>
    public List<FallbackGroup> Fallback { get; set; } = [];

    /// <summary>The author's variables and their start values.</summary>
    public Dictionary<string, Scalar>? Vars { get; set; }

    /// <summary>Named actions that <see cref="RunAction"/> runs, so shared routes are written once.</summary>
    public Dictionary<string, MenuAction>? Actions { get; set; }

    /// <summary>How long a resume point lasts: "untilEnd" (default) or "untilUsed".</summary>
    public string? ResumePoint { get; set; }

    /// <summary>Remote keys for the whole manifest, beneath the menus' and media's own.</summary>
    public MenuKeys? Keys { get; set; }

    /// <summary>Variables that count seconds up from when they were last set.</summary>
    public List<string>? Counters { get; set; }

    /// <summary>The feature level the manifest declares it needs (0-3).</summary>
    public int? Level { get; set; }

    /// <summary>What a cue's playback does to the playback it interrupts: "interrupt" or "replace".</summary>
    public string? CuePlayback { get; set; }

    /// <summary>The JSON schema the file names, kept so editors still find it.</summary>
    [JsonPropertyName("$schema")]
    public string? Schema { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>
    /// Checks the manifest as it would be written, so an exporter finds its faults before a player
    /// does.
    /// </summary>
    public ValidationResult Validate()
    {
        using var document = JsonSerializer.SerializeToDocument(this, JsonOptions);
        var (errors, warnings) = Validator.Run(document.RootElement);
        return new ValidationResult(errors, warnings, errors.Count == 0 ? this : null);
    }

    /// <summary>
    /// Reads and checks manifest JSON text; the result carries the manifest only when it has no
    /// errors. Text that is not JSON, or JSON the model cannot hold, fails with one root issue.
    /// </summary>
    public static ValidationResult Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var (errors, warnings) = Validator.Run(document.RootElement);
            if (errors.Count > 0) return new ValidationResult(errors, warnings, null);
            return new ValidationResult(errors, warnings, document.RootElement.Deserialize<Manifest>(JsonOptions));
        }
        catch (JsonException e)
        {
            return ValidationResult.Failed(new Issue("", e.Message));
        }
    }
}

/// <summary>The outcome of checking a manifest: its located errors and warnings, and the parsed menu.</summary>
public sealed class ValidationResult(IReadOnlyList<Issue> errors, IReadOnlyList<Issue> warnings,
    Manifest? manifest)
{
    /// <summary>No errors. Warnings (forward references, unknown attributes) may remain.</summary>
    public bool Ok
    {
        [Pure]
        get => Errors.Count == 0;
    }

    /// <summary>Everything that makes the manifest fail the check.</summary>
    public IReadOnlyList<Issue> Errors { get; } = errors;

    /// <summary>Everything that merits a look but that players may ignore.</summary>
    public IReadOnlyList<Issue> Warnings { get; } = warnings;

    /// <summary>The parsed menu, for a manifest with no errors.</summary>
    public Manifest? Manifest { get; } = manifest;

    /// <summary>
    /// A failure carries no warnings and no manifest, whatever errors are passed.
    /// </summary>
    internal static ValidationResult Failed(params Issue[] errors) => new(errors, [], null);
}

/// <summary>One problem, and where in the manifest it was found.</summary>
/// <param name="Path">A JSON Pointer to the offending place: <c>/buttons/2/at</c>, <c>/transition/from</c>,
/// <c>/holds/1/end_s</c>. The root is written <c>/</c>.</param>
/// <param name="Message">What is wrong there.</param>
public sealed record Issue(string Path, string Message)
{
    /// <summary>
    /// An empty path is the root, so it prints as "/" rather than as a bare colon and message.
    /// </summary>
    [Pure]
    public override string ToString() => (Path.Length == 0 ? "/" : Path) + ": " + Message;
}

#region Converters

internal sealed class MenuActionConverter : JsonConverter<MenuAction>
{
    /// <summary>Reads an action by its <c>type</c> tag; an unknown type is an error.</summary>
    public override MenuAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the whole value lets the tag be read wherever "type" sits among the members.
        // The document is disposed when Read returns, after the action is built.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A missing or non-string tag fails here, so the switch below only ever sees string tags.
        if (root.ValueKind is not JsonValueKind.Object || !root.TryGetProperty("type", out var tagged)
            || tagged.ValueKind is not JsonValueKind.String)
            throw new JsonException("An action must be an object with a \"type\".");

        // Tags match case-sensitively, so "Play" is an unknown type.
        var type = tagged.GetString() switch
        {
            "play" => typeof(PlayAction),
            "playAll" => typeof(PlayAllAction),
            "goto" => typeof(GotoAction),
            "back" => typeof(BackAction),
            "resume" => typeof(ResumeAction),
            "activate" => typeof(ActivateAction),
            "set" => typeof(SetAction),
            "if" => typeof(IfAction),
            "do" => typeof(DoAction),
            "run" => typeof(RunAction),
            "saveResume" => typeof(SaveResumeAction),
            "clearResume" => typeof(ClearResumeAction),
            "seek" => typeof(SeekAction),
            "timer" => typeof(TimerAction),
            "cancelTimer" => typeof(CancelTimerAction),
            "requestParental" => typeof(RequestParentalAction),
            "exit" => typeof(ExitAction),
            var other => throw new JsonException($"Unknown action type \"{other}\".")
        };

        // Deserializing to the concrete type does not come back into this converter, which claims
        // only MenuAction itself. Passing the options on keeps the same converters for nested
        // values.
        var action = (MenuAction)root.Deserialize(type, options)!;

        // "type" was the tag; everything that was not a known field is an extension.
        action.Extensions?.Remove("type");
        // An action whose only extra member was the tag ends up with no extension bag, the same as
        // one with no extras at all.
        if (action.Extensions is { Count: 0 }) action.Extensions = null;
        return action;
    }

    /// <summary>
    /// Serializing by runtime type writes the subclass's members and does not recurse into this
    /// converter.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MenuAction value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}

internal sealed class MediaRefConverter : JsonConverter<MediaRef>
{
    public override MediaRef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string is a path or URL and is kept as written.
        if (reader.TokenType is JsonTokenType.String) return new MediaRef(reader.GetString());
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Both scheme and id must be present. Any other members are ignored.
        if (root.ValueKind is JsonValueKind.Object && root.TryGetProperty("scheme", out var scheme)
            && root.TryGetProperty("id", out var id))
            return new MediaRef(scheme.GetString(), id.GetString());
        throw new JsonException("A media ref is a path or URL string, or {\"scheme\", \"id\"}.");
    }

    public override void Write(Utf8JsonWriter writer, MediaRef value, JsonSerializerOptions options)
    {
        // A path takes precedence, and otherwise the object form is written, so a ref read from
        // either shape keeps that shape.
        if (value.Path is not null)
            writer.WriteStringValue(value.Path);
        else
        {
            writer.WriteStartObject();
            writer.WriteString("scheme", value.Scheme);
            writer.WriteString("id", value.Id);
            writer.WriteEndObject();
        }
    }
}

internal sealed class AspectConverter : JsonConverter<Aspect>
{
    /// <summary>
    /// The two shapes stay apart: a string is kept as text and a number as a number, and Write
    /// gives back the same shape.
    /// </summary>
    public override Aspect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => new Aspect(reader.GetString()),
            JsonTokenType.Number => new Aspect(reader.GetDouble()),
            _ => throw new JsonException("An aspect is \"W:H\" or a number.")
        };

    public override void Write(Utf8JsonWriter writer, Aspect value, JsonSerializerOptions options)
    {
        if (value.Text is not null) writer.WriteStringValue(value.Text);
        else writer.WriteNumberValue(value.Number!.Value);
    }
}

internal sealed class RectConverter : JsonConverter<Rect>
{
    public override Rect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives a null array, which the check below rejects along with any length but
        // four. [0, 0, 1920, 1080] gives X 0, Y 0, width 1920 and height 1080.
        var four = JsonSerializer.Deserialize<double[]>(ref reader, options);
        if (four is not { Length: 4 }) throw new JsonException("A rect is [x, y, width, height].");
        return new Rect(four[0], four[1], four[2], four[3]);
    }

    public override void Write(Utf8JsonWriter writer, Rect value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteNumberValue(value.Width);
        writer.WriteNumberValue(value.Height);
        writer.WriteEndArray();
    }
}

internal sealed class HoldTimeConverter : JsonConverter<HoldTime>
{
    /// <summary>
    /// Only the exact string "input" is accepted. Any number passes here, including fractions such
    /// as 2.5.
    /// </summary>
    public override HoldTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => new HoldTime(reader.GetDouble()),
            JsonTokenType.String when reader.GetString() == "input" => HoldTime.Input,
            _ => throw new JsonException("A hold lasts a number of seconds, or \"input\".")
        };

    public override void Write(Utf8JsonWriter writer, HoldTime value, JsonSerializerOptions options)
    {
        // A hold with no seconds is the "input" hold.
        if (value.Seconds is { } seconds) writer.WriteNumberValue(seconds);
        else writer.WriteStringValue("input");
    }
}

internal sealed class IntOrVarConverter : JsonConverter<IntOrVar>
{
    public override IntOrVar Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number must be whole: 3.0 gives 3 and 3.5 fails. Any other token must be a {"var":
        // name} object.
        if (reader.TokenType is JsonTokenType.Number) return new IntOrVar(WholeNumberConverter.ReadWhole(ref reader));
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind is JsonValueKind.Object && root.TryGetProperty("var", out var name)
            && name.ValueKind is JsonValueKind.String)
            return new IntOrVar(name.GetString());
        throw new JsonException("Expected an integer or {\"var\": name}.");
    }

    public override void Write(Utf8JsonWriter writer, IntOrVar value, JsonSerializerOptions options)
    {
        // With no variable, a missing value is written as 0.
        if (value.Var is null)
            writer.WriteNumberValue(value.Value.GetValueOrDefault());
        else
        {
            writer.WriteStartObject();
            writer.WriteString("var", value.Var);
            writer.WriteEndObject();
        }
    }
}

internal sealed class WholeNumberConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ReadWhole(ref reader);

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);

    /// <summary>Reads a JSON number that must be a whole number within the range of <see cref="int"/>.</summary>
    internal static int ReadWhole(ref Utf8JsonReader reader)
    {
        // The fast path takes plain integer text. 3.0 and 1e2 fail it and go through the double
        // check below.
        if (reader.TryGetInt32(out var whole)) return whole;
        var number = reader.GetDouble();
        // A whole number in range casts exactly: 1e2 gives 100, while 2.5 and 3e9 (above
        // 2147483647) are errors.
        if (number == Math.Floor(number) && number >= int.MinValue && number <= int.MaxValue) return (int)number;
        // Invariant culture keeps the decimal point in the message the same on every locale.
        throw new JsonException("Expected an integer, got " + number.ToString(CultureInfo.InvariantCulture) + ".");
    }
}

#endregion
