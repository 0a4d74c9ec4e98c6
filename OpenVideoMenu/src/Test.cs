/*
 * Models conditions over player variables, evaluates them, and maps them and their operands to and
 * from JSON. A Test is a tree of Compare leaves under All, Any and Not nodes. TestConverter builds
 * that tree from spec objects and hands operands to ValueConverter, which hands bare literals on
 * to the Scalar converter. PlayerState holds the register table whose defaults Logic.Read falls
 * back on. Logic.Eval walks a Test through a caller-supplied reader, and Apply and NextRandom
 * carry out register operations, passing the seed by reference so a run repeats from the same
 * starting seed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A condition over player variables.</summary>
[JsonConverter(typeof(TestConverter))]
public abstract record Test
{
    /// <summary>Compare one variable against a literal or another variable. Op: eq ne lt le gt ge has (bit test).</summary>
    public sealed record Compare(string Var, string Op, Value Value) : Test;

    /// <summary>
    /// True only when every child is true; Eval uses Enumerable.All, so an empty list counts as
    /// true.
    /// </summary>
    public sealed record All(IReadOnlyList<Test> Tests) : Test;

    /// <summary>
    /// True when at least one child is true; an empty list counts as false.
    /// </summary>
    public sealed record Any(IReadOnlyList<Test> Tests) : Test;

    /// <summary>
    /// Negates its single child.
    /// </summary>
    public sealed record Not(Test Test) : Test;
}

/// <summary>The spec's player variables: their types, writability, and defaults.</summary>
public static class PlayerState
{
    /// <summary>A register's definition: its type, whether titles may write it, and its reset value.</summary>
    public sealed record Variable(bool IsText, bool Writable, Scalar Default);

    public static IReadOnlyDictionary<string, Variable> Variables { get; } = new Dictionary<string, Variable>
    {
        ["@audio"] = new(false, true, 0),
        ["@subtitle"] = new(false, true, 0),
        ["@angle"] = new(false, true, 1),
        ["@focus"] = new(true, true, ""),
        ["@audioLanguage"] = new(true, false, ""),
        ["@subtitleLanguage"] = new(true, false, ""),
        ["@menuLanguage"] = new(true, false, ""),
        ["@lastMedia"] = new(true, false, ""),
        ["@lastChapter"] = new(false, false, 0),
        ["@lastNumber"] = new(false, false, 0),
        ["@region"] = new(false, false, 0),
        ["@parentalLevel"] = new(false, false, 8),
        ["@country"] = new(true, false, ""),
        ["@aspect"] = new(true, false, "16:9"),
        ["@resumeMedia"] = new(true, false, ""),
        ["@navTimer"] = new(false, false, 0),
        ["@karaoke"] = new(false, true, 0),
    };

    /// <summary>Menus a title may overlay or replace, in the spec's keyword terms.</summary>
    public static readonly string[] MenuKeys =
        { "menu", "title", "audioMenu", "subtitleMenu", "angleMenu", "chapterMenu" };

    /// <summary>The spec's prohibitions: navigation the title's type, media, or player time bars out.</summary>
    public static readonly string[] Prohibitions =
    {
        "seek", "chapterJump", "titleJump", "stop", "back", "previous", "next",
        "fastForward", "rewind", "pause", "menuKey", "titleKey", "audioMenuKey",
        "subtitleMenuKey", "angleMenuKey", "chapterMenuKey", "resume", "buttons",
        "endHold", "audioChange", "subtitleChange", "angleChange", "karaokeChange",
        "displayModeChange", "skipIntro",
    };

    /// <summary>
    /// Order matters: TestConverter picks the first operator in this list that the object has, so
    /// an object holding both "eq" and "lt" becomes an eq test. SetOps lists the operations Apply
    /// handles.
    /// </summary>
    public static readonly string[] TestOps = { "eq", "ne", "lt", "le", "gt", "ge", "has" };
    public static readonly string[] SetOps = { "set", "add", "sub", "mul", "div", "mod", "and", "or", "xor", "random" };
}

/// <summary>Pure label logic: reads, writes, test evaluation; no player state of its own.</summary>
internal static class Logic
{
    /// <summary>Read a name: "@focus" reads the focus; "@"-names read the player registers; others read a label's variables.</summary>
    public static Scalar Read(IReadOnlyDictionary<string, Scalar> vars, IReadOnlyDictionary<string, Scalar> player,
        string? focus, string name)
    {
        // Checked before the general "@" branch, so focus never comes from the player dictionary.
        if (name == "@focus")
        {
            // No focus reads as empty text.
            return focus ?? "";
        }
        // "@" names try the live register, then the table default, then 0, so an unknown "@foo"
        // reads 0; plain names read the label's variables and default to 0.
        return name.StartsWith('@')
            ? player.TryGetValue(name, out Scalar value) ? value : PlayerState.Variables.TryGetValue(name, out PlayerState.Variable? definition) ? definition.Default : 0
            : vars.TryGetValue(name, out value) ? value : 0;
    }

    /// <summary>The linear-congruential draw, exact so every player agrees. Returns 1..max.</summary>
    public static int NextRandom(ref long seed, int max)
    {
        // Keeps the seed below 2^31 when it starts non-negative. Example: seed 0 becomes 12345.
        seed = (seed * 1103515245L + 12345L) % 0x80000000;
        // Continuing the example with max 6, 12345 % 6 is 3, so the draw returns 4.
        return 1 + (int)(seed % max);
    }

    /// <summary>Combine a register with an operand; null if the operation is invalid (divide by zero, range, type).</summary>
    public static Scalar? Apply(ref long seed, Scalar current, string op, Scalar operand)
    {
        // Set copies the operand with no type check, so it is the only operation that can store
        // text.
        if (op == "set")
        {
            return operand;
        }
        // Every other operation needs two numbers; text on either side gives null.
        if (current.Number is not int a || operand.Number is not int b)
        {
            return null;
        }
        // Integer division truncates toward zero and the remainder takes the dividend's sign, so
        // -7 div 2 is -3 and -7 mod 2 is -1. For random the current value is ignored and replaced
        // by a draw in 1..b. Any operation not listed gives null.
        return op switch
        {
            "add" => a + b,
            "sub" => a - b,
            "mul" => a * b,
            "div" => b == 0 ? null : a / b,
            "mod" => b == 0 ? null : a % b,
            "and" => a & b,
            "or" => a | b,
            "xor" => a ^ b,
            "random" => b >= 1 ? NextRandom(ref seed, b) : null,
            _ => null,
        };
    }

    /// <summary>Evaluate a test against a variable reader.</summary>
    public static bool Eval(Test test, Func<string, Scalar> read)
    {
        switch (test)
        {
            case Test.All all:
                return all.Tests.All(t => Eval(t, read));
            case Test.Any any:
                return any.Tests.Any(t => Eval(t, read));
            case Test.Not not:
                return !Eval(not.Test, read);
            case Test.Compare compare:
            {
                Scalar left = read(compare.Var);
                // A Value names either a variable, which is read through the same reader, or a
                // literal.
                Scalar right = compare.Value.Var is { } name ? read(name) : compare.Value.Literal!.Value;
                switch (compare.Op)
                {
                    // Eq and ne are decided before the numeric guard, so they also compare text.
                    case "eq":
                        return left == right;
                    case "ne":
                        return left != right;
                    case "has":
                        // Bit test, e.g. 6 has 2 is true (6 & 2 = 2), while 4 has 2 is false.
                        return left.Number is int a && right.Number is int b && (a & b) != 0;
                }
                // Ordering with a text operand on either side is false rather than an error.
                if (left.Number is not int x || right.Number is not int y)
                {
                    return false;
                }
                // Every operator other than lt, le and gt falls through to ge.
                return compare.Op switch
                {
                    "lt" => x < y,
                    "le" => x <= y,
                    "gt" => x > y,
                    _ => x >= y,
                };
            }
            // Any other Test subtype evaluates to false.
            default:
                return false;
        }
    }
}

/// <summary>A scalar serializes bare: 5 or "text", never wrapped.</summary>
internal sealed class ScalarConverter : JsonConverter<Scalar>
{
    /// <summary>
    /// A string token becomes text and a number token goes through WholeNumberConverter.ReadWhole.
    /// Objects, arrays, booleans and null throw.
    /// </summary>
    public override Scalar Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => new Scalar(reader.GetString()!),
            JsonTokenType.Number => new Scalar(WholeNumberConverter.ReadWhole(ref reader)),
            _ => throw new JsonException("Expected an integer or text."),
        };

    public override void Write(Utf8JsonWriter writer, Scalar value, JsonSerializerOptions options)
    {
        // Text takes priority; a scalar with neither text nor number writes 0.
        if (value.Text != null)
        {
            writer.WriteStringValue(value.Text);
        }
        else
        {
            writer.WriteNumberValue(value.Number.GetValueOrDefault());
        }
    }
}

/// <summary>Value is a literal scalar (bare), or {"var":"@name"}.</summary>
internal sealed class ValueConverter : JsonConverter<Value>
{
    public override Value Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A bare token is a literal and is deserialized as Scalar with the same options.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            return new Value(JsonSerializer.Deserialize<Scalar>(ref reader, options));
        }
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        // An object must have a "var" property; GetProperty throws KeyNotFoundException when it is
        // missing.
        return Value.Of(document.RootElement.GetProperty("var").GetString());
    }

    public override void Write(Utf8JsonWriter writer, Value value, JsonSerializerOptions options)
    {
        if (value.Var != null)
        {
            writer.WriteStartObject();
            writer.WriteString("var", value.Var);
            writer.WriteEndObject();
        }
        else
        {
            // Literals are serialized with the same options, so they come out bare just as they
            // were read.
            JsonSerializer.Serialize(writer, value.Literal!.Value, options);
        }
    }
}

/// <summary>ButtonRef is a plain id or {"var":"@name"}.</summary>
internal sealed class ButtonRefConverter : JsonConverter<ButtonRef>
{
    public override ButtonRef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string token is a plain button id. Any other token is parsed as an object that must
        // carry "var".
        if (reader.TokenType == JsonTokenType.String)
        {
            return new ButtonRef(reader.GetString()!);
        }
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        return ButtonRef.FromVar(document.RootElement.GetProperty("var").GetString());
    }

    public override void Write(Utf8JsonWriter writer, ButtonRef value, JsonSerializerOptions options)
    {
        // Id is checked first, so a ref with both Id and Var writes as a plain id.
        if (value.Id != null)
        {
            writer.WriteStringValue(value.Id);
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("var", value.Var);
        writer.WriteEndObject();
    }
}

/// <summary>Tests serialize as the spec's objects: {"var":"x","eq":5}, {"all":[…]}, {"any":[…]}, {"not":{…}}.</summary>
internal sealed class TestConverter : JsonConverter<Test>
{
    /// <summary>
    /// The whole object is buffered into a JsonDocument so its keys can be probed in any order.
    /// </summary>
    public override Test Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        return From(document.RootElement, options);
    }

    private static Test From(JsonElement root, JsonSerializerOptions options)
    {
        // Keys are tried in the order all, any, not, and only then as a comparison, so
        // {"not":…,"eq":1} reads as a negation.
        if (root.TryGetProperty("all", out JsonElement all))
        {
            return new Test.All(all.EnumerateArray().Select(x => From(x, options)).ToList());
        }
        if (root.TryGetProperty("any", out JsonElement any))
        {
            return new Test.Any(any.EnumerateArray().Select(x => From(x, options)).ToList());
        }
        if (root.TryGetProperty("not", out JsonElement not))
        {
            return new Test.Not(From(not, options));
        }
        // First throws InvalidOperationException when the object has no known operator key.
        string op = PlayerState.TestOps.First(o => root.TryGetProperty(o, out _));
        // The comparison's operand is the value under the operator key itself, e.g.
        // {"var":"x","ge":3}.
        return new Test.Compare(root.GetProperty("var").GetString()!, op, JsonSerializer.Deserialize<Value>(root.GetProperty(op), options));
    }

    public override void Write(Utf8JsonWriter writer, Test value, JsonSerializerOptions options)
    {
        // Mirrors From, writing the same key shapes that Read accepts.
        writer.WriteStartObject();
        switch (value)
        {
            case Test.Compare compare:
                writer.WriteString("var", compare.Var);
                writer.WritePropertyName(compare.Op);
                JsonSerializer.Serialize(writer, compare.Value, options);
                break;
            case Test.All all:
                writer.WritePropertyName("all");
                // Child lists are serialized with the same options, so each element comes back
                // through this converter.
                JsonSerializer.Serialize(writer, all.Tests, options);
                break;
            case Test.Any any:
                writer.WritePropertyName("any");
                JsonSerializer.Serialize(writer, any.Tests, options);
                break;
            case Test.Not not:
                writer.WritePropertyName("not");
                JsonSerializer.Serialize(writer, not.Test, options);
                break;
        }
        writer.WriteEndObject();
    }
}
