namespace OpenVideoMenu.Dvd.Structure;

/// <summary>A cell's place in an angle block, with the IFO's two-bit values
/// (<see cref="CellPlayback.BlockMode"/> holds the raw number).</summary>
public enum CellBlockMode
{
    /// <summary>Not in a block.</summary>
    Normal = 0,

    /// <summary>The first cell of a block.</summary>
    First = 1,

    /// <summary>A cell inside a block.</summary>
    Middle = 2,

    /// <summary>The last cell of a block.</summary>
    Last = 3,
}
