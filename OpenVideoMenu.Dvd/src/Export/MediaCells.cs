namespace OpenVideoMenu.Dvd.Export;

// A trim's bookkeeping for one media: its id + a 0-based number, its title set and duration, the sectors of every cell of its title, and where each cell starts on the media timeline.
public sealed class MediaCells
{
    public string Id { get; init; } = "";
    public int Order { get; init; } // 0-based number
    public int Vtsn { get; init; }
    /// <summary>
    /// Inclusive sector bounds of each cell in the title, in cell order.
    /// </summary>
    public List<(uint First, uint Last)> Cells { get; } = [];
    public double Duration { get; set; }
    /// <summary>
    /// Kept parallel to Cells, so index i gives the timeline start of cell i.
    /// </summary>
    public List<double> Starts { get; } = []; // start offset of each cell, in cell order
    public IReadOnlyList<double> ChapterTimes { get; init; } = Array.Empty<double>(); // chapter start times (media seconds)
}
