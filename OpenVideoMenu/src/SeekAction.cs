namespace OpenVideoMenu;

/// <summary>Jumps within the playback that runs the action.</summary>
public sealed class SeekAction : MenuAction
{
    public override string Type => "seek";

    public double? At { get; set; }
    public int? Chapter { get; set; }
}
