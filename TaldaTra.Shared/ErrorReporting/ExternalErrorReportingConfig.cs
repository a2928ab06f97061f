/*
 * Works out the endpoint and API key used to send error reports. The public Resolve reads two
 * override environment variables and uses EnvironmentConfig.IsDevelopment to choose between the
 * build and production assembly metadata keys. It then hands off to the internal overload, which
 * takes everything as parameters so it can run without a real environment or real metadata. For
 * each value, a non-blank override wins and the metadata entry is used otherwise.
 */
using System;
using System.Linq;
using System.Reflection;

namespace TaldaTra.Shared.ErrorReporting;

public sealed record ExternalErrorReportingConfig(
    string Endpoint,
    string ApiKey);

public static class ExternalErrorReportingConfigProvider
{
    public const string EndpointEnvironmentVariable = "EXTERNAL_ERROR_REPORT_ENDPOINT";
    public const string ApiKeyEnvironmentVariable = "EXTERNAL_ERROR_REPORT_API_KEY";
    public const string BuildEndpointEnvironmentVariable = "EXTERNAL_ERROR_REPORT_BUILD_ENDPOINT";
    public const string BuildApiKeyEnvironmentVariable = "EXTERNAL_ERROR_REPORT_BUILD_API_KEY";
    public const string ProdEndpointEnvironmentVariable = "EXTERNAL_ERROR_REPORT_PROD_ENDPOINT";
    public const string ProdApiKeyEnvironmentVariable = "EXTERNAL_ERROR_REPORT_PROD_API_KEY";

    private const string BuildEndpointMetadataKey = "ExternalErrorReportBuildEndpoint";
    private const string BuildApiKeyMetadataKey = "ExternalErrorReportBuildApiKey";
    private const string ProdEndpointMetadataKey = "ExternalErrorReportProdEndpoint";
    private const string ProdApiKeyMetadataKey = "ExternalErrorReportProdApiKey";

    public static ExternalErrorReportingConfig Resolve()
    {
        return Resolve(
            EnvironmentConfig.IsDevelopment,
            Environment.GetEnvironmentVariable(EndpointEnvironmentVariable),
            Environment.GetEnvironmentVariable(ApiKeyEnvironmentVariable),
            GetAssemblyMetadata);
    }

    /// <summary>
    /// If both the override and the metadata value are null, empty or whitespace, that field of the
    /// record comes out null rather than causing an error.
    /// </summary>
    internal static ExternalErrorReportingConfig Resolve(
        bool isDevelopment,
        string endpointOverride,
        string apiKeyOverride,
        Func<string, string> metadataProvider)
    {
        var endpointMetadataKey = isDevelopment
            ? BuildEndpointMetadataKey
            : ProdEndpointMetadataKey;
        var apiKeyMetadataKey = isDevelopment
            ? BuildApiKeyMetadataKey
            : ProdApiKeyMetadataKey;

        var endpoint = FirstNonBlank(endpointOverride, metadataProvider(endpointMetadataKey));
        var apiKey = FirstNonBlank(apiKeyOverride, metadataProvider(apiKeyMetadataKey));

        return new ExternalErrorReportingConfig(endpoint, apiKey);
    }

    /// <summary>
    /// Keys are matched ordinally, so case matters. If several attributes share a key, the first
    /// one wins, and if none match, the result is null.
    /// </summary>
    private static string GetAssemblyMetadata(string key)
    {
        return typeof(ExternalErrorReportingConfigProvider)
            .Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null if there is none; for
    /// example, (" ", "x") gives "x".
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
}
