namespace OpenVideoMenu;

/// <summary>Cancels a pending timer.</summary>
public sealed class CancelTimerAction : MenuAction
{
    public override string Type => "cancelTimer";
}
