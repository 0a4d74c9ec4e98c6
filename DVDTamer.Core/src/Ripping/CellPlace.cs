namespace DVDTamer.Core.Ripping;

/// <summary>Where a cell's sectors are, and where in the clip they start.</summary>
public sealed record CellPlace(
    int Pgcn,
    int Cell,
    uint FirstSector,
    uint LastSector,
    TimeSpan Start);
