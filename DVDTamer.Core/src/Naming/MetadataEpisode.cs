namespace DVDTamer.Core.Naming;

/// <summary>One episode of a catalogue season, so the disc's episodes can be given their names.</summary>
public sealed record MetadataEpisode(int Season, int Number, string Name);
