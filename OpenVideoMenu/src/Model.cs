using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

#region Values

/// <summary>A scalar: a number or a string.</summary>
[JsonConverter(typeof(ScalarConverter))]
public readonly record struct Scalar : IEquatable<Scalar>
{
    /// <param name="number">creates a number scalar.</param>
    public Scalar(int number) { Number = number; }

    /// <param name="text">creates a string scalar.</param>
    public Scalar(string text) { Text = text; }

    /// <summary>Non-null when the scalar is a number.</summary>
    public int? Number { get; }

    /// <summary>Non-null when the scalar is a string.</summary>
    public string? Text { get; }

    /// <summary>Whether the scalar is a string.</summary>
    public bool IsText { [Pure] get => Text is not null; }

    public static implicit operator Scalar(int number) => new(number);
    /// <summary>
    /// A null string gives a scalar with neither part set, which prints as "0".
    /// </summary>
    public static implicit operator Scalar(string text) => new(text);

    /// <inheritdoc />
    [Pure]
    public override string ToString() =>
        Text ?? Number?.ToString(CultureInfo.InvariantCulture) ?? "0";
}

/// <summary>
/// A numeric field written either as a literal or as a numeric variable reference: a literal is
/// any JSON number (or numeric string), and a variable reference is <c>{"var": "name"}</c>
/// (level 3).
/// </summary>
[JsonConverter(typeof(ValueConverter))]
public sealed record Value
{
    public Value(Scalar literal) { Literal = literal; }
    /// <summary>
    /// The flag keeps this constructor apart from Value(Scalar), which a lone string reaches
    /// through Scalar's conversion. Only Var is set.
    /// </summary>
    public Value(string? @var, bool isVar) { Var = @var; }

    /// <summary>Non-null when the value is a literal.</summary>
    public Scalar? Literal { get; }

    /// <summary>Non-null when the value is a <c>{"var": …}</c> reference.</summary>
    public string? Var { get; }

    /// <summary>
    /// Plain numbers and strings always become literals. A variable reference comes only from Of or
    /// the two-argument constructor.
    /// </summary>
    public static implicit operator Value(int number) => new(new Scalar(number));
    public static implicit operator Value(string text) => new(new Scalar(text));

    /// <param name="var">names a numeric variable already declared in <see cref="Manifest.Vars"/>.</param>
    [Pure]
    public static Value Of(string var) => new(var, true);
}

/// <summary>
/// A button reference: an id is any JSON string (textual-id prefixes are information, absent in the
/// open spec), a variable reference is <c>{"var": "name"}</c> (level 3).
/// </summary>
[JsonConverter(typeof(ButtonRefConverter))]
public sealed record ButtonRef
{
    /// <param name="id">the written id; a string, nothing is read out of it.</param>
    public ButtonRef(string id) { Id = id; }
    /// <summary>
    /// It is private and flagged so it cannot clash with the id constructor, and FromVar is the way
    /// in.
    /// </summary>
    private ButtonRef(string? @var, bool isVar) { Var = @var; }

    /// <summary>Non-null when the reference names an id.</summary>
    public string? Id { get; }

    /// <summary>Non-null when the reference names a chapter button variable.</summary>
    public string? Var { get; }

    /// <summary>
    /// Null passes through as null, and the attribute tells nullable analysis that a non-null id
    /// gives a non-null reference.
    /// </summary>
    [return: NotNullIfNotNull("id")]
    public static implicit operator ButtonRef?(string? id) => id is null ? null : new ButtonRef(id);

    /// <param name="var">names a <c>chapterButton</c> variable already declared in
    /// <see cref="Manifest.Vars"/>.</param>
    [Pure]
    public static ButtonRef FromVar(string var) => new(var, true);
}

#endregion
