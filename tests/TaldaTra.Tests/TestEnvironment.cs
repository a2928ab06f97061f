using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaTra.Tests;

/// <summary>
/// Points the user's application data (settings, credentials, diagnostics, rollback cache) at a
/// temporary folder before any test touches it.
/// </summary>
internal static class TestEnvironment
{
    public static string DataHome { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        DataHome = Directory.CreateTempSubdirectory("taldatra-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("TALDATRA_ENVIRONMENT", null);
    }

    public static string AppData => TaldaTra.Shared.Constants.PellenixApplicationDataPath;
}
