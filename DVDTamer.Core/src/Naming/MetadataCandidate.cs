namespace DVDTamer.Core.Naming;

/// <summary>A hit with how well it fits the disc and which title found it, so the Match dialog can rank and explain it.</summary>
public sealed record MetadataCandidate(MetadataHit Hit, double Score, string Source);
