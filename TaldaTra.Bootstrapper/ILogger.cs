using System;

// The installer's own logger; it stays out of Shared so that it never hides
// Microsoft.Extensions.Logging.ILogger from the other projects.
public interface ILogger
{
    void LogDebug(string message, params object[] args);
    void LogWarning(string message, params object[] args);
    void LogError(Exception ex, string message, params object[] args);
}
