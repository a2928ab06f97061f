/*
 * Tests the shared record helpers that persist files under the redirected application data folder,
 * namely rollback info, startup verification and scheduled updates, plus update-target argument
 * parsing, the installer error report queue, error reporting config resolution and the receipt log
 * summary. The on-disk records are shared between tests, so the rollback tests delete the record
 * before they start.
 */
using System.Text.Json;
using TaldaTra.Shared;
using TaldaTra.Shared.ErrorReporting;
using TaldaTra.Shared.Utilities;
using Xunit;

namespace TaldaTra.Tests;

public class SharedRecordTests
{
    private static string Installer(string name)
    {
        // Each installer gets its own temporary folder, so repeated names never collide, and the
        // file's content is its name so that 144 can tell which installer the record kept.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void Rollback_record_caches_pending_promotes_good_and_chooses_the_previous_target()
    {
        InstallerRollbackInfo.Delete();
        // A three-part version is accepted here, and the test later expects it reported as
        // 2.5.1.0.
        Assert.True(InstallerRollbackInfo.CacheInstallerAsPending(Installer("a.exe"), "2.5.1").IsOk);
        Assert.True(InstallerRollbackInfo.RecordCurrentVersionAsGood("2.5.1.0").Value);
        // The only cached version is the current one, so there is nothing to roll back to.
        Assert.Null(InstallerRollbackInfo.TryGetRollbackTarget("2.5.1.0"));

        var pending = InstallerRollbackInfo.CacheInstallerAsPending(Installer("b.exe"), "2.6.0.0");
        Assert.True(pending.IsOk);
        var beforeVerification = InstallerRollbackInfo.TryGetRollbackTarget("2.6.0.0");
        Assert.Equal("2.5.1.0", beforeVerification!.Version);

        InstallerRollbackInfo.RecordCurrentVersionAsGood("2.6.0.0");
        var target = InstallerRollbackInfo.TryGetRollbackTarget("2.6.0.0");
        Assert.Equal("2.5.1.0", target!.Version);
        Assert.Equal("a.exe", File.ReadAllText(target.InstallerPath));
        Assert.Single(Directory.GetFiles(InstallerRollbackInfo.GetCacheDirectory(), "*.exe").Where(p => p.Contains("2.6.0.0")));
    }

    [Fact]
    public void Rollback_record_refuses_development_and_unreadable_versions()
    {
        InstallerRollbackInfo.Delete();
        // The test expects 2.5.0 to be refused as a development version, "latest" as unreadable,
        // and a null path as an error.
        Assert.True(InstallerRollbackInfo.CacheInstallerAsPending(Installer("dev.exe"), "2.5.0").IsError);
        Assert.True(InstallerRollbackInfo.CacheInstallerAsPending(Installer("bad.exe"), "latest").IsError);
        Assert.True(InstallerRollbackInfo.CacheInstallerAsPending(null, "2.6.0.0").IsError);
        Assert.False(InstallerRollbackInfo.RecordCurrentVersionAsGood("1.0.0.0").Value);
        // After all of these refusals, no info file may have been written.
        Assert.False(File.Exists(InstallerRollbackInfo.GetInfoFilePath()));
    }

    [Fact]
    public void Update_verification_reports_a_start_that_never_cleared_its_sentinel()
    {
        UpdateVerification.WriteStartupSentinel("3.0.0.0");
        Assert.True(UpdateVerification.DidPreviousStartupFail("3.0.0.0"));
        Assert.False(UpdateVerification.DidPreviousStartupFail("3.0.0.1"));

        UpdateVerification.RecordCurrentVersionAsGood("3.0.0.0");
        Assert.Equal("3.0.0.0", UpdateVerification.GetLastKnownGoodVersion());
        // Recording the version as good is enough for it to stop reporting a failed start, even
        // though the sentinel is only removed at 170.
        Assert.False(UpdateVerification.DidPreviousStartupFail("3.0.0.0"));

        UpdateVerification.ClearStartupSentinel();
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AppData, "startup_sentinel.txt")));
    }

    [Fact]
    public void Scheduled_update_is_saved_loaded_and_deleted_and_an_empty_file_means_none()
    {
        var when = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.True(new ScheduledUpdateInfo { ScheduledTimeUtc = when, Version = "2.7.0.0", IsRecurring = true }.TrySave().IsOk);
        var loaded = ScheduledUpdateInfo.Load();
        Assert.Equal(when, loaded!.ScheduledTimeUtc);
        Assert.True(loaded.IsRecurring);

        Assert.True(ScheduledUpdateInfo.TryDelete().Value);
        // The first delete removes the file and returns true; the second finds nothing to delete
        // and returns false.
        Assert.False(ScheduledUpdateInfo.TryDelete().Value);

        var file = Path.Combine(TestEnvironment.AppData, "scheduled_update.json");
        // A whitespace-only file loads as success with no value, while the malformed JSON at 190
        // is an error; 192 removes the file for later tests.
        File.WriteAllText(file, "  ");
        Assert.True(ScheduledUpdateInfo.TryLoad().IsOk);
        Assert.Null(ScheduledUpdateInfo.Load());
        File.WriteAllText(file, "{not json");
        Assert.True(ScheduledUpdateInfo.TryLoad().IsError);
        ScheduledUpdateInfo.Delete();
    }

    /// <summary>
    /// Cases: surrounding spaces and quotes are trimmed; the slash, upper-case and equals form is
    /// accepted; a flag with no value gives null; and an empty quoted value in the first form gives
    /// null even though a later form has a path.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--show", "--update-target", " \"C:\\Temp\\setup.exe\" " }, "C:\\Temp\\setup.exe")]
    [InlineData(new[] { "/UPDATE-TARGET=D:\\x.exe" }, "D:\\x.exe")]
    [InlineData(new[] { "--update-target" }, null)]
    [InlineData(new[] { "--update-target", "\"\"", "--update-target=E:\\later.exe" }, null)]
    public void Update_target_argument_is_read_from_its_first_form(string[] args, string? expected)
    {
        Assert.Equal(expected, UpdateTargetCommandLine.TryParseUpdateTargetArgument(args));
        // The presence check must agree with the parser, so a bare flag counts as absent.
        Assert.Equal(expected is not null, UpdateTargetCommandLine.HasUpdateTargetArgument(args));
    }

    [Fact]
    public void Installer_error_report_is_queued_and_the_queue_keeps_its_cap()
    {
        var queue = Directory.CreateTempSubdirectory().FullName;
        var tags = new Dictionary<string, object> { ["silentMode"] = true, ["when"] = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        // Four reports are written against a cap of three, one second apart, so the oldest one
        // must be dropped.
        for (var i = 0; i < 4; i++)
        {
            Assert.True(InstallerErrorReportWriter.TryWriteInstallerFailureReport(
                new InvalidOperationException("boom " + i), "", "InstallWorkflow", "2.6.0.0", tags: tags,
                queueDirectory: queue, utcNow: () => new DateTimeOffset(2026, 1, 1, 0, 0, i, TimeSpan.Zero),
                machineIdentityProvider: () => ReportingMachineIdentifier.CreateFromMachineGuid(" abc "), maxQueueFiles: 3));
        }

        // Names sort by their embedded timestamp, so the last file is the fourth report, whose
        // name at 228 carries second 03 and millisecond 000.
        var files = Directory.GetFiles(queue, "*.json").OrderBy(f => f).ToArray();
        Assert.Equal(3, files.Length);
        using var report = JsonDocument.Parse(File.ReadAllText(files[^1]));
        var root = report.RootElement;
        Assert.Equal("Installer.Install", root.GetProperty("operation").GetString());
        Assert.Equal("boom 3", root.GetProperty("message").GetString());
        Assert.True(root.GetProperty("tags").GetProperty("silentMode").GetBoolean());
        // The DateTime tag is expected as a round-trip UTC string ending in Z.
        Assert.Equal("2026-01-01T00:00:00.0000000Z", root.GetProperty("tags").GetProperty("when").GetString());
        // The identifier built from " abc " must equal the one built from "ABC", so the input is
        // expected to be trimmed and compared without regard to case.
        Assert.Equal(ReportingMachineIdentifier.CreateFromMachineGuid("ABC").MachineId, root.GetProperty("machineId").GetString());
        Assert.Contains("20260101T000003000", files[^1]);
    }

    [Fact]
    public void Error_reporting_config_takes_a_non_blank_override_before_the_profile_metadata()
    {
        var metadata = new Dictionary<string, string>
        {
            ["ExternalErrorReportBuildEndpoint"] = "https://build", ["ExternalErrorReportBuildApiKey"] = "build-key",
            ["ExternalErrorReportProdEndpoint"] = "https://prod", ["ExternalErrorReportProdApiKey"] = "prod-key"
        };
        // The dictionary indexer throws for unknown keys, so only these four metadata keys can be
        // looked up.
        string Lookup(string key) => metadata[key];

        // Production is chosen, and the blank endpoint override and null key override both fall
        // back to the metadata values.
        Assert.Equal(new ExternalErrorReportingConfig("https://prod", "prod-key"), ExternalErrorReportingConfigProvider.Resolve(false, " ", null!, Lookup));
        // Build is chosen: the null endpoint override falls back to the build endpoint, while the
        // non-blank key override wins.
        Assert.Equal(new ExternalErrorReportingConfig("https://build", "override"), ExternalErrorReportingConfigProvider.Resolve(true, null!, "override", Lookup));
    }

    [Fact]
    public void Receipt_summary_gives_length_hash_and_image_flag()
    {
        var summary = ReceiptContentLogSummary.Create("<img src=\"data:image/png;base64,AAA\">");
        // The length is counted in characters: the markup is 37 characters long.
        Assert.Equal(37, summary.Length);
        Assert.True(summary.HasBase64Images);
        // A null input still produces a SHA-256 hash instead of throwing.
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", ReceiptContentLogSummary.Create(null).Sha256);
        Assert.False(ReceiptContentLogSummary.Create("plain").HasBase64Images);
    }
}
