namespace DVDTamer.Core.Ripping;

/// <summary>
/// Results of one pass of copying a title off a disc, kept apart from the picture data; a later
/// step reads it to build the output container.
/// </summary>
public sealed class DvdTitleStream
{
    /// <summary>Where each run of the clip sits on the disc.</summary>
    public List<CellPlace> Layout { get; } = new();

    public List<TimeSpan> Chapters { get; } = new();

    public int RepeatedCells { get; set; }
    public TimeSpan RepeatedLength { get; set; }
    public int CellsWalked { get; set; }
    public TimeSpan Duration { get; set; }
    public int Vtsn { get; set; }

    /// <summary>Points where the demuxer had to be restarted.</summary>
    public int Discontinuities { get; set; }

    /// <summary>Video bytes written to the intermediate file.</summary>
    public long Bytes { get; set; }

    /// <summary>
    /// Every presentation unit that came off the disc, held pictures included,
    /// whether or not it reached the video encoder.
    /// </summary>
    public int Units { get; set; }

    public int InterleavedUnits { get; set; }

    public int UnitsWithoutVideo { get; set; }
    public bool HeldLastPicture { get; set; }

    /// <summary>
    /// The unit held back from the previous pass, kept so it can be repeated when a still or gap
    /// needs a picture.
    /// </summary>
    internal (byte[] Unit, long Start, long End, long Offset)? LastUnit { get; set; }
    internal bool LastUnitIsStill { get; set; }
    internal long PictureShownAt { get; set; }
    public int PicturesRepeated { get; set; }
    public int PacketsClipped { get; set; }
    public int AudioBeforeJoin { get; set; }

    public int AudioPiecesCut { get; set; }
    internal AudioEdges? Edges { get; set; }
    public int DroppedPackets { get; set; }
    public int StraySectors { get; set; }

    public List<TimeSpan> IfoChapters { get; } = new();

    public TimeSpan IfoLength { get; set; }

    /// <summary>
    /// Defaults to 1.0 so that IFO times are taken unscaled until a scale is set.
    /// </summary>
    public double IfoScale { get; set; } = 1.0;

    /// <summary>The CLUT entries of the title's subtitle streams.</summary>
    public IReadOnlyList<uint> Palette { get; set; } = Array.Empty<uint>();

    public int Stills { get; set; }

    /// <summary>
    /// A sorted set keeps each stream id once and lists them in ascending order.
    /// </summary>
    public SortedSet<int> StreamIds { get; } = new();
}
