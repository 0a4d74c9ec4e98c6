namespace OpenVideoMenu.Dvd.Commands;

/// <summary>
/// A link, jump or call; equality and printing follow the link.
/// </summary>
public sealed record LinkOp(DvdLink Link) : DvdOp;
