namespace OpenVideoMenu.Dvd;

/// <summary>Accumulates warnings while scanning one disc, copying to a disc-image,
/// or verifying a hosted menu run.</summary>
public sealed class DvdWarnings : List<DvdWarning>
{
    /// <summary>Adds a warning with its stable code and human message.</summary>
    public void Add(DvdWarningCode code, string message) => Add(new DvdWarning(code, message));

    /// <summary>The human-readable messages, in insertion order.</summary>
    public IEnumerable<string> Messages()
    {
        // Deferred: the list is read as the caller enumerates, so adding a warning mid-loop makes
        // List throw on the next step.
        foreach (var warning in this) yield return warning.Message;
    }
}
