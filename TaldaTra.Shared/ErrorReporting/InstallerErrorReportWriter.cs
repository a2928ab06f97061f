/*
 * Builds an installer failure report and queues it as a JSON file to be sent later.
 * TryWriteInstallerFailureReport fills in defaults for the clock, the machine identity and the
 * queue directory. CreateReport then assembles a schema-version-1 dictionary with length-capped
 * strings and sanitized tags, which is serialized and passed to HwaErrorReportQueueWriter. Any
 * failure along the way is swallowed and shows up only as a false return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaldaTra.Shared.Utilities;

namespace TaldaTra.Shared.ErrorReporting;

public static class InstallerErrorReportWriter
{
    /// <summary>
    /// The default number of queued report files to keep; the queue writer deletes the oldest files
    /// beyond this count.
    /// </summary>
    public const int DefaultMaxQueueFiles = 100;

    private const int MaxMessageLength = 2048;
    private const int MaxExceptionMessageLength = 4096;
    private const int MaxOperationLength = 128;
    private const int MaxPhaseLength = 128;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static bool TryWriteInstallerFailureReport(
        Exception exception,
        string operation,
        string phase,
        string appVersion,
        string message = null,
        IReadOnlyDictionary<string, object> tags = null,
        string queueDirectory = null,
        Func<DateTimeOffset> utcNow = null,
        Func<ReportingMachineIdentity> machineIdentityProvider = null,
        int maxQueueFiles = DefaultMaxQueueFiles)
    {
        // Every exception raised inside, including those from serialization and file I/O, is
        // caught and turned into false, so calling code never sees reporting throw.
        try
        {
            var reportId = Guid.NewGuid();
            utcNow ??= () => DateTimeOffset.UtcNow;
            machineIdentityProvider ??= ReportingMachineIdentifier.GetMachineIdentity;

            // The same occurredAt and reportId go into both the JSON body and the queue file name,
            // so each file can be matched to its report.
            var occurredAt = utcNow();
            var machineIdentity = machineIdentityProvider();
            var report = CreateReport(
                exception,
                operation,
                phase,
                appVersion,
                message,
                tags,
                reportId,
                occurredAt,
                machineIdentity);

            var payload = JsonSerializer.Serialize(report, SerializerOptions);

            HwaErrorReportQueueWriter.EnqueueSerializedReport(
                queueDirectory ?? HwaErrorReportQueueWriter.GetDefaultQueueDirectory(),
                occurredAt,
                reportId,
                payload,
                maxQueueFiles);

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Dictionary<string, object> CreateReport(
        Exception exception,
        string operation,
        string phase,
        string appVersion,
        string message,
        IReadOnlyDictionary<string, object> tags,
        Guid reportId,
        DateTimeOffset occurredAt,
        ReportingMachineIdentity machineIdentity)
    {
        return new Dictionary<string, object>
        {
            ["schemaVersion"] = 1,
            ["reportId"] = reportId,
            ["occurredAt"] = occurredAt,
            ["app"] = "hardware-agent",
            ["appVersion"] = string.IsNullOrWhiteSpace(appVersion)
                ? "0.0.0.0"
                : Truncate(appVersion, 64),
            ["environment"] = EnvironmentConfig.IsDevelopment ? "development" : "production",
            ["machineId"] = machineIdentity.MachineId,
            ["sessionId"] = Guid.NewGuid().ToString(),
            ["phase"] = Truncate(phase, MaxPhaseLength),
            ["level"] = "error",
            ["errorSource"] = "installer",
            ["operation"] = Truncate(string.IsNullOrWhiteSpace(operation) ? "Installer.Install" : operation, MaxOperationLength),
            ["message"] = Truncate(message ?? exception.Message, MaxMessageLength),
            ["exception"] = CreateException(exception),
            ["tags"] = SanitizeTags(tags)
        };
    }

    private static Dictionary<string, object> CreateException(Exception exception)
    {
        return new Dictionary<string, object>
        {
            ["type"] = Truncate(exception.GetType().FullName ?? exception.GetType().Name, 512) ?? "Exception",
            ["message"] = Truncate(exception.Message, MaxExceptionMessageLength) ?? ""
        };
    }

    /// <summary>
    /// Returns null when tags are null or empty. Only the first 32 pairs, in the dictionary's
    /// enumeration order, are kept, and keys are cut to 128 characters. If two long keys share
    /// their first 128 characters, ToDictionary throws, and the outer catch turns that into false.
    /// </summary>
    private static IReadOnlyDictionary<string, object> SanitizeTags(
        IReadOnlyDictionary<string, object> tags)
    {
        if (tags == null || tags.Count == 0)
        {
            return null;
        }

        return tags
            .Take(32)
            .ToDictionary(
                pair => Truncate(pair.Key, 128) ?? "tag",
                pair => SanitizeTagValue(pair.Value));
    }

    /// <summary>
    /// Numbers and booleans stay boxed so they serialize as JSON numbers and booleans. Dates become
    /// invariant round-trip "O" strings. Anything else is converted with ToString and cut to 512
    /// characters.
    /// </summary>
    private static object SanitizeTagValue(object value)
    {
        return value switch
        {
            null => null,
            string text => Truncate(text, 512),
            bool => value,
            byte => value,
            sbyte => value,
            short => value,
            ushort => value,
            int => value,
            uint => value,
            long => value,
            ulong => value,
            float => value,
            double => value,
            decimal => value,
            DateTime dateTime => dateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            _ => Truncate(value.ToString(), 512)
        };
    }

    /// <summary>
    /// Counts UTF-16 chars and keeps a prefix, passing null through unchanged; for example, a
    /// 3000-char message with a limit of 2048 keeps its first 2048 chars.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (value == null || value.Length <= maxLength)
        {
            return value;
        }

        return value.Substring(0, maxLength);
    }
}
