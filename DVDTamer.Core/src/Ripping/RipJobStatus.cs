/*
 * Lists the states a rip job can be in, from queued to done, failed or skipped.
 */
namespace DVDTamer.Core.Ripping;

public enum RipJobStatus { Queued, Ripping, Splitting, Encoding, Done, Failed, Skipped }
