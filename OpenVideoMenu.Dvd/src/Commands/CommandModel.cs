/*
 * Models decoded navigation commands as plain records: an operand is an immediate value, a Gprm
 * register or an Sprm register. Conditions compare two operands, and the DvdOp records carry each
 * operation's fields. Factory helpers mask raw integers into range, and ToString renders the
 * results as short text.
 */
namespace OpenVideoMenu.Dvd.Commands;

public readonly record struct Operand(OperandKind Kind, int Value)
{
    /// <summary>
    /// Only the low 16 bits are kept, so 0x12345 becomes 0x2345 and -1 becomes 65535.
    /// </summary>
    public static Operand Imm(int v) => new(OperandKind.Immediate, v & 0xFFFF);
    /// <summary>
    /// Bit 0x80 selects the kind. 0x13 gives Gprm 3 (mask 0x0F), while 0x85 gives Sprm 5 (mask
    /// 0x1F).
    /// </summary>
    public static Operand Reg(int r) => (r & 0x80) == 0 ? new(OperandKind.Gprm, r & 0x0F) : new(OperandKind.Sprm, r & 0x1F);
    public static Operand G(int n) => new(OperandKind.Gprm, n & 0x0F);
    public override string ToString() => Kind switch { OperandKind.Immediate => $"{Value}", OperandKind.Gprm => $"g{Value}", _ => $"s{Value}" };
}

public sealed record DvdCondition(Operand Left, int Op, Operand Right)
{
    public override string ToString()
    {
        string[] o = { "", "&", "==", "!=", ">=", ">", "<=", "<" };
        // Op values 1 to 7 index the symbol table. Zero or any out-of-range value prints "?".
        return $"{Left} {(Op is >=1 and <=7 ? o[Op] : "?")} {Right}";
    }
}

public abstract record DvdOp;
public sealed record SetGprmOp(int Register, int Op, Operand Source, int SwapWith) : DvdOp;
public sealed record SetStreamsOp(Operand? Audio, Operand? Subpicture, Operand? Angle) : DvdOp;
public sealed record SetNavTimerOp(Operand Seconds, int Pgcn) : DvdOp;
public sealed record SetGprmModeOp(int Register, Operand Value, bool Counter) : DvdOp;
public sealed record SetHighlightOp(Operand Value) : DvdOp;
