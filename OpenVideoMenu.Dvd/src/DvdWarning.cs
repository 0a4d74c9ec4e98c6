namespace OpenVideoMenu.Dvd;

/// <summary>A categorized warning. The code is stable and suitable for tooling.</summary>
public sealed record DvdWarning(DvdWarningCode Code, string Message)
{
    /// <summary>
    /// Only the message is shown, so the code is dropped when a warning is formatted; tooling that
    /// needs the code must read Code, not the string form.
    /// </summary>
    public override string ToString() => Message;
}
