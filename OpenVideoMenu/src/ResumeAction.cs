namespace OpenVideoMenu;

/// <summary>Takes up playback where it was last stopped.</summary>
public sealed class ResumeAction : MenuAction
{
    public override string Type => "resume";

    /// <summary>What runs when there is nothing to resume.</summary>
    public MenuAction? Otherwise { get; set; }
}
