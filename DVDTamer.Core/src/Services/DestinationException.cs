namespace DVDTamer.Core.Services;

/// <summary>
/// Finished files couldn't be copied to their destination; the message says where they were kept,
/// so the UI can show it as it is.
/// </summary>
public sealed class DestinationException(string message, Exception inner) : Exception(message, inner);
