/*
 * Sealed DvdOp record carrying one Operand, Value; records compare by value.
 */
namespace OpenVideoMenu.Dvd.Commands;

public sealed record SetKaraokeOp(Operand Value) : DvdOp;
