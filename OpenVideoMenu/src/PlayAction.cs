namespace OpenVideoMenu;

/// <summary>Plays one media, or a chapter or stretch of it, then runs what follows.</summary>
public sealed class PlayAction : MenuAction
{
    public override string Type => "play";

    /// <summary>The media to play.</summary>
    public string Media { get; set; } = "";
    /// <summary>The chapter (from 1) to start at, instead of <see cref="Start"/>.</summary>
    public int? Chapter { get; set; }
    public double? Start { get; set; }
    public double? End { get; set; }
    /// <summary>What runs when the media plays to its end.</summary>
    public MenuAction? After { get; set; }
    public IntOrVar? Audio { get; set; }
    public IntOrVar? Subtitle { get; set; }
    public IntOrVar? Angle { get; set; }
    public List<Cue>? Cues { get; set; }
    public MenuKeys? Keys { get; set; }
    public List<string>? Prohibits { get; set; }
    public List<ProhibitWindow>? ProhibitsAt { get; set; }
    public List<Hold>? Holds { get; set; }

    /// <summary>The same play as a queue item, which is what the navigator plays and resumes.</summary>
    public PlayItem ToItem() => new()
    {
        Media = Media,
        Chapter = Chapter,
        Start = Start,
        End = End,
        Audio = Audio,
        Subtitle = Subtitle,
        Angle = Angle,
        Cues = Cues,
        Keys = Keys,
        Prohibits = Prohibits,
        ProhibitsAt = ProhibitsAt,
        Holds = Holds,
        Extensions = Extensions,
    };
}
