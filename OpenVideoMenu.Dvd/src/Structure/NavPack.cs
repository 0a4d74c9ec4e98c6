/*
 * Holds menu button highlight data: each button's rectangle, its neighbour for each direction,
 * auto-action flag, 8-byte command and colour table index, and the highlight set grouping the
 * buttons with select/action colour pairs and the time span they apply to.
 */
using System.Buffers.Binary;

namespace OpenVideoMenu.Dvd.Structure;

public sealed class DvdButton
{
    public int Number { get; init; }
    public int X0 { get; init; }
    public int Y0 { get; init; }
    public int X1 { get; init; }
    public int Y1 { get; init; }
    public int Up { get; init; }
    public int Down { get; init; }
    public int Left { get; init; }
    public int Right { get; init; }
    public bool AutoAction { get; init; }
    public byte[] Command { get; init; } = new byte[8];
    public int ColorTable { get; init; }
    public (int x0, int x1, int y0, int y1)? Letterbox { get; init; }
    public (int x0, int x1, int y0, int y1)? PanScan { get; init; }

    /// <summary>
    /// Coordinates are inclusive, so X0 10 and X1 19 give width 10; an inverted rectangle gives 0.
    /// </summary>
    public int Width => Math.Max(0, X1 - X0 + 1);
    public int Height => Math.Max(0, Y1 - Y0 + 1);
    public bool HasArea => X1 > X0 && Y1 > Y0;

    /// <summary>
    /// Any direction other than the four arrows returns the button's own number.
    /// </summary>
    public int Neighbor(NavDirection dir) => dir switch
    {
        NavDirection.Up => Up,
        NavDirection.Down => Down,
        NavDirection.Left => Left,
        NavDirection.Right => Right,
        _ => Number,
    };

    public override string ToString() => $"#{Number} ({X0},{Y0})-({X1},{Y1}) U{Up} D{Down} L{Left} R{Right}{(AutoAction ? " AUTO" : "")}";
}

public sealed class HighlightInfo
{
    public int ForcedSelect { get; init; }
    public int ForcedActivate { get; init; }
    public int GroupCount { get; init; }
    public int SelectedGroup { get; init; }
    public IReadOnlyList<DvdButton> Buttons { get; init; } = Array.Empty<DvdButton>();
    public IReadOnlyList<(uint select, uint action)> ColorTables { get; init; } = Array.Empty<(uint, uint)>();
    public uint NavSector { get; init; }
    public TimeSpan ButtonsAt { get; init; }
    public TimeSpan? ButtonsUntil { get; init; }

    /// <summary>
    /// Button numbers are 1-based; 0 or a number past the list gives null.
    /// </summary>
    public DvdButton? Get(int number) => number >= 1 && number <= Buttons.Count ? Buttons[number - 1] : null;
}
