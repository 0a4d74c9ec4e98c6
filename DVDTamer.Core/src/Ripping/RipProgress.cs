/*
 * Carries one progress report for a rip, as a stage name paired with a fraction.
 */
namespace DVDTamer.Core.Ripping;

public sealed record RipProgress(string Stage, double Fraction);
