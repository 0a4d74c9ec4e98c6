namespace OpenVideoMenu.Dvd.Export;

// What one edit will play: Media, Start and End, plus where each of its cells ends.
public readonly record struct PlayedCell(int Vtsn, int Pgcn, int Cell, uint FirstSector, uint LastSector, double Seconds, bool ChapterStart = false);

/// <summary>
/// Plan for playing one media range; End may be null, and CellEnds holds one entry per played cell,
/// which may also be null.
/// </summary>
public sealed record PlaybackPlan(string Media, double Start, double? End, IReadOnlyList<double?> CellEnds, double Seconds);
