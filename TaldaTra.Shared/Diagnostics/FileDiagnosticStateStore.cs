using System;
using System.IO;
using System.Text.Json;

namespace TaldaTra.Shared.Diagnostics;

/// <summary>
/// Keeps this run's state in current-run.json; claiming the slot moves the state left by the run
/// before into previous-run.json.
/// </summary>
internal sealed class FileDiagnosticStateStore : IDiagnosticStateStore
{
    internal const string CurrentFileName = "current-run.json";
    internal const string PreviousFileName = "previous-run.json";

    private readonly string _directory;

    public FileDiagnosticStateStore(string directory)
    {
        _directory = directory;
    }

    public static string DefaultDirectory => Path.Combine(Constants.PellenixApplicationDataPath, "Diagnostics");

    private string CurrentPath => Path.Combine(_directory, CurrentFileName);
    private string PreviousPath => Path.Combine(_directory, PreviousFileName);

    public bool Initialize(DiagnosticRunState current, out DiagnosticRunState? previous, Func<bool> mayClaim)
    {
        previous = null;
        Directory.CreateDirectory(_directory);
        if (!mayClaim())
        {
            return false;
        }

        previous = Read(CurrentPath);
        if (previous is not null && previous.RunId != current.RunId)
        {
            File.Copy(CurrentPath, PreviousPath, overwrite: true);
        }

        return Save(current);
    }

    public bool Save(DiagnosticRunState current)
    {
        var temporary = CurrentPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(current, DiagnosticsRecord.JsonOptions));
        if (File.Exists(CurrentPath))
        {
            File.Delete(CurrentPath);
        }

        File.Move(temporary, CurrentPath);
        return true;
    }

    private static DiagnosticRunState? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DiagnosticRunState>(File.ReadAllText(path), DiagnosticsRecord.JsonOptions)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
