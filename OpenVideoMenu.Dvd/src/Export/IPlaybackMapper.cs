namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Where the disc's played cells are found in the exported media, so the menu compiler can turn
/// a run of title cells into one play of a file (or of a composite of files).
/// </summary>
public interface IPlaybackMapper
{
    /// <summary>The media (and range on it) that plays these cells in this order; null when no cell is exported.</summary>
    PlaybackPlan? Map(IReadOnlyList<PlayedCell> cells);

    /// <summary>Where a cell (by its sectors) starts on a media's clock; null when the media doesn't hold it.</summary>
    double? StartOf(string media, int vtsn, uint firstSector, uint lastSector);

    /// <summary>A second name for a media, so plays that need different player state can tell them apart.</summary>
    string Alias(string media, string suffix);
}
