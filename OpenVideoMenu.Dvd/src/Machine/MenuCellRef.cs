using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>A menu cell's address: its domain, VTS, PGC, cell, and unit.</summary>
/// <param name="Domain">The VMGM or the VTS.</param>
/// <param name="Vtsn">The VTS number; 0 in the VMGM.</param>
/// <param name="Pgcn">The program chain number.</param>
/// <param name="Cell">The cell number.</param>
/// <param name="Unit">The unit the cell belongs to, or -1 when none.</param>
public readonly record struct MenuCellRef(DvdDomain Domain, int Vtsn, int Pgcn, int Cell, int Unit = -1);
