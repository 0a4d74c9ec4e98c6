namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// Where a player scanning to a title sector believes it is: SPRM 4 to 7 (title, title in the
/// title set, title PGC, part of title), so a compiled position can be checked against what a
/// player would report there.
/// </summary>
/// <param name="S4To7">SPRM 4 (TTN), 5 (VTS_TTN), 6 (TT_PGCN) and 7 (PTTN), in that order; all 0 when
/// no title plays the sector.</param>
public sealed record DvdScanInfo(IReadOnlyList<ushort> S4To7)
{
    /// <summary>SPRM 5, the title's number within its title set.</summary>
    public int S5 => S4To7[1];
}
