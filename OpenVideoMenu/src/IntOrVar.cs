using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A whole number given as a literal or read from a variable (track numbers chosen by the viewer).</summary>
[JsonConverter(typeof(IntOrVarConverter))]
public sealed record IntOrVar
{
    /// <param name="value">the literal.</param>
    public IntOrVar(int value) { Value = value; }

    /// <param name="var">the variable read when the value is needed.</param>
    public IntOrVar(string? var) { Var = var; }

    /// <summary>The literal, when no variable is named.</summary>
    public int? Value { get; }

    /// <summary>The variable, when the number is read at run time.</summary>
    public string? Var { get; }

    /// <summary>The number now: the literal, or the variable's number (null when it holds text).</summary>
    public int? Resolve(Func<string, Scalar> read) => Var is null ? Value : read(Var).Number;
}
