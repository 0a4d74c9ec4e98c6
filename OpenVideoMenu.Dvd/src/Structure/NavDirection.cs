namespace OpenVideoMenu.Dvd.Structure;

/// <summary>An arrow key of the remote, which moves the highlight to a button's neighbour.</summary>
public enum NavDirection
{
    /// <summary>Up arrow.</summary>
    Up,

    /// <summary>Down arrow.</summary>
    Down,

    /// <summary>Left arrow.</summary>
    Left,

    /// <summary>Right arrow.</summary>
    Right,
}
