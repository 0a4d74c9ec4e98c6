using OpenVideoMenu.Dvd;

namespace DVDTamer.Playback;

/// <summary>One line of scout progress: "read 14/56,903 (advanced via View Newest News)".</summary>
public sealed record ScoutProgress(int Read, int Total, string Message);

public sealed class ScoutOptions
{
    public string? FixtureDir { get; init; }
    public bool Recover { get; init; } = true;
    public bool TrustNavigation { get; init; } = true;
    /// <summary>
    /// How many tries each target gets before giving up; defaults to 2.
    /// </summary>
    public int AttemptsPerTarget { get; init; } = 2;
}

public sealed class ScoutResult
{
    /// <summary>
    /// Reached is measured against Reachable. Unreachable counts screens that need hidden buttons,
    /// as the summary reports.
    /// </summary>
    public int Reached { get; set; }
    public int Read { get; set; }
    public int Reachable { get; set; }
    public int Unreachable { get; set; }
    public int OcrCalls { get; set; }
    public int OcrFailures { get; set; }
    public int Recoveries { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Missed { get; } = new();
    /// <summary>
    /// Stays empty until the run records why it stopped.
    /// </summary>
    public string StopReason { get; set; } = "";

    /// <summary>
    /// Elapsed is printed as minutes:seconds, so runs of an hour or more roll the minutes past 59.
    /// </summary>
    public override string ToString()
        => $"reached {Reached}/{Reachable} reachable screens ({Unreachable} need hidden buttons), read {Read}, " +
           $"OCR calls {OcrCalls} ({OcrFailures} failed), recoveries {Recoveries}, {Elapsed:m\\:ss}; stop: {StopReason}";
}
