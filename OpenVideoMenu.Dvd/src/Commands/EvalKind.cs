namespace OpenVideoMenu.Dvd.Commands;

/// <summary>What the instruction counter does after one command.</summary>
public enum EvalKind
{
    /// <summary>Carry on with the next command.</summary>
    Nothing,

    /// <summary>Continue at <see cref="EvalResult.Line"/>.</summary>
    Goto,

    /// <summary>Leave the command list.</summary>
    Break,

    /// <summary>Leave the command list for <see cref="EvalResult.Link"/>.</summary>
    Link,
}
