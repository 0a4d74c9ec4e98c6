/*
 * Sealed DvdOp record carrying one integer Line; records compare by value.
 */
namespace OpenVideoMenu.Dvd.Commands;

public sealed record GotoOp(int Line) : DvdOp;
