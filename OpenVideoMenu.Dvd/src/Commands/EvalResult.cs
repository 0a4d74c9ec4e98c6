namespace OpenVideoMenu.Dvd.Commands;

/// <summary>Outcome of evaluating one <see cref="DvdCommands"/> command.</summary>
/// <param name="Kind">What the instruction counter should do next.</param>
/// <param name="Line">
///     The instruction line to continue at when <see cref="Kind"/> is
///     <see cref="EvalKind.Goto"/>. Ignored otherwise.
/// </param>
/// <param name="Link">
///     The link target when <see cref="Kind"/> is <see cref="EvalKind.Link"/>.
///     Ignored otherwise.
/// </param>
public readonly record struct EvalResult(
    EvalKind Kind, int Line = 0, DvdLink Link = default)
{
    /// <summary>A command that did nothing and wants to keep going.</summary>
    public static readonly EvalResult Nothing = new(EvalKind.Nothing);
}
