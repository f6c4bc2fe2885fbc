using System.Diagnostics;
using Newtonsoft.Json;
using OffShoot.Settings.Transfers;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// What lies under the app's settings dialog: the tabs' values as SettingProvider keeps them.
/// </summary>
[Collection("LicenseController")]
public class DialogsTests
{
    /// <summary>
    /// Runs a test on the settings of the Transfers tab and puts back what it changed.
    /// </summary>
    private static void WithTransfersSettingsRestored(Action test)
    {
        var checkpoint = SettingProvider.Instance.GetValue<bool>("CheckpointEnabled");
        var mode = SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode");
        var mhl = SettingProvider.Instance.GetValue<MHLType>("MHL");
        var queuing = SettingProvider.Instance.GetValue<QueuingType>("Queuing");
        try
        {
            test();
        }
        finally
        {
            SettingProvider.Instance.SetValue("CheckpointEnabled", checkpoint);
            SettingProvider.Instance.SetValue("CheckpointMode", mode);
            SettingProvider.Instance.SetValue("MHL", mhl);
            SettingProvider.Instance.SetValue("Queuing", queuing);
        }
    }

    [Fact]
    public void TransfersTabVerificationChoiceIsStoredAsTheCheckpointSettingsTheTransferPlanReads()
    {
        WithTransfersSettingsRestored(() =>
        {
            var tab = new TransfersSettingsViewModel();

            tab.VerificationRadioButtonCommand.Execute("Extensive");
            Assert.True(SettingProvider.Instance.GetValue<bool>("CheckpointEnabled"));
            Assert.Equal(CheckpointMode.ARCHIVE, SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode"));
            Assert.True(tab.ExtensiveChecked);

            tab.VerificationRadioButtonCommand.Execute("Substantial");
            Assert.Equal(CheckpointMode.BACKUP, SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode"));
            Assert.True(tab.ModerateChecked);
            Assert.False(tab.ExtensiveChecked);

            // Basic turns checkpointing off and keeps the last mode; a tab opened afterwards shows Basic.
            tab.VerificationRadioButtonCommand.Execute("Basic");
            Assert.False(SettingProvider.Instance.GetValue<bool>("CheckpointEnabled"));
            Assert.Equal(CheckpointMode.BACKUP, SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode"));
            Assert.True(new TransfersSettingsViewModel().BasicChecked);

            tab.SelectedQueuingType = QueuingType.SINGLEDESTINATION;
            Assert.Equal(QueuingType.SINGLEDESTINATION, SettingProvider.Instance.GetValue<QueuingType>("Queuing"));
            Assert.Equal(Localization.Localized.SettingsQueuingDescriptionSingleDestination, tab.QueuingTypeDescription);
        });
    }

    [Fact]
    public void TransfersTabStoresTheMhlChoiceOnlyWhenSourceAndDestinationAreVerified()
    {
        WithTransfersSettingsRestored(() =>
        {
            var tab = new TransfersSettingsViewModel();
            tab.VerificationRadioButtonCommand.Execute("Extensive");
            tab.SelectedMHLTypeIndex = (int)MHLType.ASC_MHL;
            Assert.Equal(MHLType.ASC_MHL, SettingProvider.Instance.GetValue<MHLType>("MHL"));
            Assert.Equal((int)MHLType.ASC_MHL, tab.SelectedMHLTypeIndex);

            // At Substantial the list shows the first entry and a choice made there is not stored.
            tab.VerificationRadioButtonCommand.Execute("Substantial");
            Assert.Equal(0, tab.SelectedMHLTypeIndex);
            tab.SelectedMHLTypeIndex = (int)MHLType.LEGACY_MHL;
            Assert.Equal(MHLType.ASC_MHL, SettingProvider.Instance.GetValue<MHLType>("MHL"));
        });
    }

    [Fact]
    public void ScriptingTabStoresTheScriptOfEachListedEventWhereItsEventHandlerReadsIt()
    {
        // The Scripting tab lists the events EventLogsProvider supports and stores a chosen script through
        // SetEventScriptPath; the event's handler in 012 reads the setting "EventScript<Setting>".
        foreach (var scriptEvent in EventLogging.EventLogsProvider.Instance.GetSupportedEvents())
        {
            var before = SettingProvider.Instance.GetEventScriptPath(scriptEvent.Setting);
            var script = Path.Combine(Path.GetTempPath(), $"on_{scriptEvent.Setting}.py");
            try
            {
                SettingProvider.Instance.SetEventScriptPath(scriptEvent.Setting, script);
                Assert.Equal(script, SettingProvider.Instance.GetValue<string>("EventScript" + scriptEvent.Setting));

                // Clearing stores an empty path, which the tab and the handlers take as no script.
                SettingProvider.Instance.SetEventScriptPath(scriptEvent.Setting, string.Empty);
                Assert.Equal(string.Empty, SettingProvider.Instance.GetValue<string>("EventScript" + scriptEvent.Setting));
            }
            finally
            {
                SettingProvider.Instance.SetEventScriptPath(scriptEvent.Setting, before);
            }
        }
    }

    [Fact]
    public void TransfersTabOffersAscMhlOnlyWithTheProOptionWhichTheRefusingLicenceDoesNotGive()
    {
        WithTransfersSettingsRestored(() =>
        {
            SettingProvider.Instance.SetupLicenseController();
            var tab = new TransfersSettingsViewModel();
            tab.VerificationRadioButtonCommand.Execute("Extensive");

            Assert.False(SettingProvider.Instance.AllowProOption);
            Assert.False(tab.AscMhlTypeEnabled);
            // Without the Pro option the ASC entry keeps its plain text and the Pro badge is shown.
            Assert.Equal(Localization.Localized.MHLTypeASCEnabled, tab.AscMhlTypeEnabledContent);
            Assert.True(tab.ProLogoEnabled);
        });
    }


}

/// <summary>
/// Runs outside the parallel test collections: it starts a process (reports-cli), which the service tests' pipe
/// timing does not stand while they run.
/// </summary>
[CollectionDefinition("Outside processes", DisableParallelization = true)]
public class OutsideProcessesCollection
{
}

[Collection("Outside processes")]
public class ReportTests
{
    private static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "stubs", "reports-cli")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new DirectoryNotFoundException("stubs/reports-cli not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// A transfer log as 018's JsonLogBuilder writes it (CreatePrunedReport, indented): one clip file, one verified
    /// file and one that failed verification.
    /// </summary>
    private static string TransferLog(string sourceLabel) => JsonConvert.SerializeObject(new
    {
        schemaVersion = "1.1",
        appVersion = "OffShoot 1.0.0 (0)",
        transferGroupId = Guid.NewGuid().ToString(),
        transferSessionId = Guid.NewGuid().ToString(),
        startTime = new DateTime(2026, 12, 14, 9, 5, 3),
        endTime = new DateTime(2026, 12, 14, 9, 7, 41),
        verificationMode = "source_destination",
        verifiedChecksums = new[] { "XXH64BE" },
        result = "warnings",
        failureReason = "Checksum mismatch",
        source = new { label = sourceLabel, paths = new[] { "/media/A001" } },
        destination = new { volumeName = "Backup", path = "/mnt/Backup/Project" },
        preset = new { name = "Daily", metadataFields = new[] { new { name = "Camera", value = "A" } } },
        clips = new[]
        {
            new
            {
                id = "clip-1",
                name = "A001C003",
                assets = new[] { FileEntry("A001C003.mxf", 7340032, "verified", null) },
                thumbnailLocation = "",
                jsonLocation = ""
            }
        },
        files = new[]
        {
            FileEntry("A001C001.mxf", 104857600, "verified", null),
            FileEntry("A001C002.mxf", 52428800, "failed_verification", "Checksum mismatch")
        }
    }, Formatting.Indented);

    private static object FileEntry(string name, long fileSize, string result, string failureReason) => new
    {
        source = new { name, path = "/media/A001/CLIPS/" + name },
        destination = new { name, path = "/mnt/Backup/Project/A001/CLIPS/" + name },
        fileSize,
        hidden = false,
        checksums = new Dictionary<string, string> { { "XXH64BE", "a1b2c3d4e5f60718" } },
        result,
        failureReason,
        copiedAt = "2026-12-14T09:06:00.0000000+00:00",
        verifiedAt = "2026-12-14T09:07:00.0000000+00:00"
    };

    [Fact]
    public void ReportsCliTurnsTransferLogsIntoOneHtmlReport()
    {
        var work = Directory.CreateTempSubdirectory("offshoot-report-");
        try
        {
            var dayFolder = Directory.CreateDirectory(Path.Combine(work.FullName, "Transfer Logs", "2026-12-14"));
            File.WriteAllText(Path.Combine(dayFolder.FullName, "OffShoot Log - 2026-12-14 at 9.05.03 - A001 - Backup.json"), TransferLog("A001"));
            var report = Path.Combine(work.FullName, "Reports", "OffShoot Report 2026-12-14.html");

            // The arguments ReportHelper.GenerateReport passes.
            var cli = new ProcessStartInfo(Path.Combine(RepositoryRoot(), "stubs", "reports-cli", "reports-cli.exe"))
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var argument in new[] { "generate", "-d", dayFolder.FullName, "-o", report, "--generated-by", "OffShoot 1.0.0 - on Unknown",
                         "--settings", JsonConvert.SerializeObject(new { LogoPathAbsolute = (string)null, Title = "Shoot Day 1", Note = (string)null }) })
                cli.ArgumentList.Add(argument);
            using var process = Process.Start(cli);
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();

            Assert.True(process.ExitCode == 0, error);
            var html = File.ReadAllText(report);
            Assert.Contains("<h1>Shoot Day 1</h1>", html);
            Assert.Contains("Generated by OffShoot 1.0.0 - on Unknown", html);
            Assert.Contains("A001 &rarr; Backup", html);
            Assert.Contains("A001C002.mxf", html);
            Assert.Contains("Failed verification", html);
            // The clip's file is listed with the others.
            Assert.Contains("A001C003.mxf", html);
            Assert.Contains("3 (157.00 MB)", html);
        }
        finally
        {
            work.Delete(true);
        }
    }
}
