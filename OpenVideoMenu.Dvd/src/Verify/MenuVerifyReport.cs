namespace OpenVideoMenu.Dvd.Verify;

/// <summary>
/// The result of verifying a hosted menu run against its compiled manifest: how many
/// menus were reached by the disc, buttons and navigation steps exercised, and any
/// problems found.
/// </summary>
public sealed class MenuVerifyReport
{
    /// <summary>
    /// These counts are set by the verifier and default to zero; nothing here ties them to the
    /// visited or reached sets.
    /// </summary>
    public int Menus { get; set; }
    public int Buttons { get; set; }
    public int Steps { get; set; }
    /// <summary>
    /// Unlike Mismatches, Matches is stored, so it is not derived from any collection.
    /// </summary>
    public int Matches { get; set; }

    /// <summary>Mismatch count (the number of problems in <see cref="Problems"/>).</summary>
    public int Mismatches => Problems.Count;

    /// <summary>
    /// Zero until set, so a report that was never filled in reads as an empty manifest with no
    /// random use.
    /// </summary>
    public int ActionNodes { get; set; }
    public long ManifestBytes { get; set; }
    public bool UsesRandom { get; set; }

    /// <summary>Human-readable problem descriptions; empty when the run is correct.</summary>
    public List<string> Problems { get; } = new();

    /// <summary>Validation errors captured during the run.</summary>
    public List<string> ValidationErrors { get; } = new();

    /// <summary>Non-fatal warnings raised during the verify run.</summary>
    public DvdWarnings Warnings { get; } = new();

    /// <summary>Menu ids visited during navigation.</summary>
    public HashSet<string> MenusVisited { get; } = new();

    /// <summary>Menu ids reachable from the disc as authored.</summary>
    public HashSet<string> MenusReachedByDisc { get; } = new();
}
