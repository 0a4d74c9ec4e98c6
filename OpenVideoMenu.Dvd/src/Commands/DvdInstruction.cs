namespace OpenVideoMenu.Dvd.Commands;

/// <summary>
/// One 64-bit command as a structure: what runs before its condition is tested, what runs only
/// when the condition holds, and what runs after either way. The compiler reads commands in this
/// form instead of the bits.
/// </summary>
public sealed class DvdInstruction
{
    /// <summary>A command that does nothing (too short, or an unused opcode).</summary>
    public static DvdInstruction Nop => new();

    /// <summary>Operations run before the condition is tested.</summary>
    public IReadOnlyList<DvdOp> Before { get; init; } = [];

    /// <summary>The condition; null for an unconditional command.</summary>
    public DvdCondition? Condition { get; init; }

    /// <summary>Operations run only when the condition holds.</summary>
    public IReadOnlyList<DvdOp> Guarded { get; init; } = [];

    /// <summary>Operations run after the guarded ones, whether the condition held or not.</summary>
    public IReadOnlyList<DvdOp> After { get; init; } = [];

    /// <summary>Every operation in running order (Before, Guarded, After), for scans that need not
    /// know which part runs when.</summary>
    public IEnumerable<DvdOp> AllOps() => Before.Concat(Guarded).Concat(After);
}
