namespace OpenVideoMenu;

/// <summary>Forgets the resume point.</summary>
public sealed class ClearResumeAction : MenuAction
{
    public override string Type => "clearResume";
}
