namespace OpenVideoMenu;

/// <summary>Sets the resume point, at the playback or at a named place.</summary>
public sealed class SaveResumeAction : MenuAction
{
    public override string Type => "saveResume";

    /// <summary>The media to resume; the playing one when null.</summary>
    public string? Media { get; set; }
    /// <summary>The item to resume, with its own cues and keys.</summary>
    public PlayItem? Item { get; set; }
    public double? At { get; set; }
    public int? Chapter { get; set; }
    /// <summary>Items that play after the resumed one.</summary>
    public List<PlayItem>? Queue { get; set; }
    public MenuAction? After { get; set; }
}
