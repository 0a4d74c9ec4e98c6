namespace OpenVideoMenu;

/// <summary>Plays several items in a row, in order or shuffled, then runs what follows.</summary>
public sealed class PlayAllAction : MenuAction
{
    public override string Type => "playAll";

    public List<PlayItem> Items { get; set; } = [];
    /// <summary>What runs when the last item ends.</summary>
    public MenuAction? After { get; set; }
    /// <summary>"inOrder" (default), "shuffle" or "random" (draws with repeats).</summary>
    public string? Order { get; set; }
    /// <summary>How many draws "random" makes; one per item when null.</summary>
    public int? Count { get; set; }
}
