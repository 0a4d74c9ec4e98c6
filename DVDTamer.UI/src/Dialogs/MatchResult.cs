/*
 * Pairs a match choice with an optional metadata hit, which defaults to null.
 */
namespace DVDTamer.UI.Dialogs;

public sealed record MatchResult(MatchChoice Choice, DVDTamer.Core.Naming.MetadataHit? Hit = null);
