using System;

namespace TaldaTra.Shared;

/// <summary>
/// The runtime profile: TALDATRA_ENVIRONMENT=Development selects the development profile.
/// </summary>
public static class EnvironmentConfig
{
    public const string EnvironmentVariable = "TALDATRA_ENVIRONMENT";

    public static bool IsDevelopment => string.Equals(
        Environment.GetEnvironmentVariable(EnvironmentVariable), "Development", StringComparison.OrdinalIgnoreCase);
}

public static class AppRuntimeProfile
{
    /// <summary>
    /// The development profile keeps its data in a folder of its own beside production's.
    /// </summary>
    public static string ResolveApplicationDataPath(string productionPath) =>
        EnvironmentConfig.IsDevelopment ? productionPath + ".Development" : productionPath;
}
