using System;
using System.Diagnostics;

// This is the console implementation of the shared ILogger interface.
public class ConsoleLogger : ILogger
{
    public void LogDebug(string message, params object[] args)
    {
        WriteDiagnosticMessage("DEBUG", message, args);
    }

    public void LogWarning(string message, params object[] args)
    {
        WriteDiagnosticMessage("WARNING", message, args);
    }

    public void LogError(Exception ex, string message, params object[] args)
    {
        // The exception text goes in as an argument, so any braces in it are never read as format
        // placeholders. The message is formatted inside the protective try as well.
        try
        {
            WriteDiagnosticMessage("ERROR", "{0}: {1}", string.Format(message, args), ex.Message);
        }
        catch
        {
            // Any logging exception should be ignored.
        }
    }

    static void WriteDiagnosticMessage(string level, string message, params object[] args)
    {
        // A malformed format string or bad argument count is swallowed here too, so logging never
        // interrupts the installer.
        try
        {
            Trace.WriteLine($"[{level}] {string.Format(message, args)}");
        }
        catch 
        {
            // Any logging exception should be ignored.
        }
    }
}
