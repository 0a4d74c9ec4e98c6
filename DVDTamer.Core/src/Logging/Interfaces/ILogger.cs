namespace DVDTamer.Core.Logging.Interfaces;

/// <summary>The levels every part of the program reports through.</summary>
public interface ILogger
{
    /// <summary>
    /// Informational messages that need no action.
    /// </summary>
    void Info(string message);
    void Error(string message);
    void Warn(string message);
}
