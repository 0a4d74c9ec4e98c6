/*
 * Distinguishes discs holding a single film from discs holding a TV series.
 */
namespace DVDTamer.Core.Naming;

public enum DiscKind { Movie, TvShow }
