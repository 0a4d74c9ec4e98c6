namespace OpenVideoMenu.Dvd.Commands;

/// <summary>
/// Leaves the command list; carries nothing, so all breaks compare equal.
/// </summary>
public sealed record BreakOp : DvdOp;
