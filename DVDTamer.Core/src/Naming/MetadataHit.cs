namespace DVDTamer.Core.Naming;

/// <summary>One catalogue entry a search found, with the provider whose id it carries.</summary>
public sealed record MetadataHit(string Provider, string Id, string Name, int? Year, DiscKind Kind);
