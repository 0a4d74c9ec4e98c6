namespace DVDTamer.Core.Ripping;

using System;
using System.Collections.Generic;

/// <summary>
/// Outcome of a successful drive-to-MKV rip. The file on disk is the truth; this record just
/// carries what the ripper measured about it so the UI can confirm "done".
/// </summary>
public sealed record DvdRipResult(
    string File,
    TimeSpan Duration,
    int Chapters,
    int AudioTracks,
    int SubtitleTracks,
    bool Captions,
    int Discontinuities,
    IReadOnlyList<string> Notes,
    DvdTitleStream? Stream = null);
