using System;
using System.IO;

namespace TaldaTra.Shared;

public static class Constants
{
    public const string GatewayUrlVariable = "TALDATRA_GATEWAY_URL";
    public const string HintsServiceUrlVariable = "TALDATRA_HINTS_URL";
    public const string UpdatesUrlVariable = "TALDATRA_UPDATES_URL";

    public static string PellenixApplicationDataPath => AppRuntimeProfile.ResolveApplicationDataPath(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldaTra"));

    public static string TempPath => Path.GetTempPath();

    /// <summary>
    /// The sign-in gateway, without a trailing slash.
    /// </summary>
    public static string GatewayUrl => Setting(GatewayUrlVariable, "https://gateway.central.example");

    /// <summary>
    /// A store's HintsService REST base, ending with a slash; {store} in an override stands for the
    /// store identifier.
    /// </summary>
    public static string HintsServiceUrl(string storeIdentifier) =>
        Setting(HintsServiceUrlVariable, "https://{store}.stores.example/HintsService/v1.0/rest/").Replace("{store}", storeIdentifier);

    /// <summary>
    /// The updates host, without a trailing slash.
    /// </summary>
    public static string UpdatesUrl => Setting(UpdatesUrlVariable, "https://updates.example");

    private static string Setting(string variable, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value!.TrimEnd('/') + (defaultValue.EndsWith("/") ? "/" : "");
    }

    public static class Core
    {
        public static string BaseDir => AppContext.BaseDirectory;

        public static string SumatraPdfDir => Path.Combine(BaseDir, "SumatraPDF");
    }
}
