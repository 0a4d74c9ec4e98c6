namespace OpenVideoMenu;

/// <summary>Runs an action after a delay unless cancelled.</summary>
public sealed class TimerAction : MenuAction
{
    public override string Type => "timer";

    public double After { get; set; }
    public MenuAction Action { get; set; } = null!;
}
