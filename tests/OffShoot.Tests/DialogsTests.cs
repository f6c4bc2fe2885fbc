/*
 * Tests that drive the settings tabs' view models and check what lands in the shared
 * SettingProvider, plus one end-to-end report test. DialogsTests changes real, process-wide
 * settings, so each Transfers test runs inside WithTransfersSettingsRestored, and the Scripting
 * test restores each event's script path in a finally block. ReportTests copies a small card
 * through the LANRINIAEngineProvider singleton and waits for the transfer to finish. It then
 * selects that transfer's log day in a LocalIndexRoot and runs reports-cli on it. Finally it
 * checks the HTML for the title, the file names and the size total.
 */
using System.Diagnostics;
using BusinessLogic.Engine;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;
using IBusinessLogic.Entities.Job;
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
        // The six values any Transfers test may change are read first, so the finally block puts
        // them back even when an assertion throws; SettingProvider.Instance is shared, so later
        // tests would otherwise start from whatever was left here.
        var checkpoint = SettingProvider.Instance.GetValue<bool>("CheckpointEnabled");
        var mode = SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode");
        var mhl = SettingProvider.Instance.GetValue<MHLType>("MHL");
        var queuing = SettingProvider.Instance.GetValue<QueuingType>("Queuing");
        var legacyEnabled = SettingProvider.Instance.GetValue<bool>("HashingLegacyEnabled");
        var legacyType = SettingProvider.Instance.GetValue<LegacychecksumType>("HashingLegacyType");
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
            SettingProvider.Instance.SetValue("HashingLegacyEnabled", legacyEnabled);
            SettingProvider.Instance.SetValue("HashingLegacyType", legacyType);
        }
    }

    [Fact]
    public void TransfersTabVerificationChoiceIsStoredAsTheCheckpointSettingsTheTransferPlanReads()
    {
        WithTransfersSettingsRestored(() =>
        {
            var tab = new TransfersSettingsViewModel();

            // The command takes the choice as a string: "Extensive" stores CheckpointEnabled true
            // and mode ARCHIVE, while "Substantial" stores BACKUP and is shown through
            // ModerateChecked.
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
            // A freshly built view model is used so that BasicChecked is read back from the stored
            // settings rather than from the tab that made the change.
            Assert.True(new TransfersSettingsViewModel().BasicChecked);

            // Setting the property stores Queuing at once, and the description text switches to
            // the localized text for that queuing type.
            tab.SelectedQueuingType = QueuingType.SINGLEDESTINATION;
            Assert.Equal(QueuingType.SINGLEDESTINATION, SettingProvider.Instance.GetValue<QueuingType>("Queuing"));
            Assert.Equal(Localization.Localized.SettingsQueuingDescriptionSingleDestination, tab.QueuingTypeDescription);
        });
    }

    [Fact]
    public void TransfersTabLegacyChecksumChoiceIsStoredAsTheHashingSettingsTheTransferPlanReads()
    {
        WithTransfersSettingsRestored(() =>
        {
            var tab = new TransfersSettingsViewModel();

            // Both properties write straight through to the hashing settings; the second view
            // model proves the type is read back from storage, not kept in the first tab.
            tab.LegacyChecksumsEnabled = true;
            tab.LegacyChecksumType = LegacychecksumType.SHA1;

            Assert.True(SettingProvider.Instance.GetValue<bool>("HashingLegacyEnabled"));
            Assert.Equal(LegacychecksumType.SHA1, SettingProvider.Instance.GetValue<LegacychecksumType>("HashingLegacyType"));
            Assert.Equal(LegacychecksumType.SHA1, new TransfersSettingsViewModel().LegacyChecksumType);
        });
    }

    [Fact]
    public void TransfersTabStoresTheMhlChoiceOnlyWhenSourceAndDestinationAreVerified()
    {
        WithTransfersSettingsRestored(() =>
        {
            var tab = new TransfersSettingsViewModel();
            tab.VerificationRadioButtonCommand.Execute("Extensive");
            // The index is the enum's integer value, so at Extensive, index (int)ASC_MHL maps to
            // MHLType.ASC_MHL in the stored MHL setting.
            tab.SelectedMHLTypeIndex = (int)MHLType.ASC_MHL;
            Assert.Equal(MHLType.ASC_MHL, SettingProvider.Instance.GetValue<MHLType>("MHL"));
            Assert.Equal((int)MHLType.ASC_MHL, tab.SelectedMHLTypeIndex);

            // At Substantial the list shows the first entry and a choice made there is not stored.
            tab.VerificationRadioButtonCommand.Execute("Substantial");
            Assert.Equal(0, tab.SelectedMHLTypeIndex);
            tab.SelectedMHLTypeIndex = (int)MHLType.LEGACY_MHL;
            // MHL still holds the value stored at Extensive, which shows the Substantial choice
            // was dropped rather than saved.
            Assert.Equal(MHLType.ASC_MHL, SettingProvider.Instance.GetValue<MHLType>("MHL"));
        });
    }

    [Fact]
    public void ScriptingTabStoresTheScriptOfEachListedEventWhereItsEventHandlerReadsIt()
    {
        // The Scripting tab lists the events EventLogsProvider supports and stores a chosen script through
        // SetEventScriptPath; the event's handler in EventLogging reads the setting "EventScript<Setting>".
        foreach (var scriptEvent in EventLogging.EventLogsProvider.Instance.GetSupportedEvents())
        {
            // Each supported event's path is saved before the loop changes it and restored in
            // finally; with no supported events the loop body never runs and the test passes.
            var before = SettingProvider.Instance.GetEventScriptPath(scriptEvent.Setting);
            // The script file is never created; only the path string is stored, e.g. a file named
            // on_ followed by the event's Setting and .py in the temp folder.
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
            // The licence controller is set up before the tab is built, because the tab reads
            // AllowProOption when deciding AscMhlTypeEnabled and ProLogoEnabled.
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

/// <summary>
/// Being in this collection keeps the test from running alongside the others, because it starts a
/// separate process.
/// </summary>
[Collection("Outside processes")]
public class ReportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp root, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("offshoot-report-").FullName;
    private readonly LANRINIAEngineProvider _engine = LANRINIAEngineProvider.Instance;

    public ReportTests()
    {
        // The engine is a singleton, so its nodes are cleared both here and in Dispose to keep
        // sources and destinations from other tests out of this transfer.
        _engine.ResetNodes();
    }

    public void Dispose()
    {
        _engine.ResetNodes();
        // A failed delete (for example, a file still held open) is ignored so cleanup cannot fail
        // the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    internal static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder until it finds a folder holding
        // stubs/reports-cli; running past the drive root leaves null, which turns into the
        // exception.
        while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "stubs", "reports-cli")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new DirectoryNotFoundException("stubs/reports-cli not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// A card copied by the engine to one destination; returns the finished transfer.
    /// </summary>
    private ITransfer CopyCard()
    {
        var card = Path.Combine(_root, "CARD_R");
        Directory.CreateDirectory(Path.Combine(card, "sub"));
        // The sizes are 262147 and 4096 bytes, 266243 bytes in all; divided by 1024 that is about
        // 260.003, which the report prints as 260.00 KB.
        File.WriteAllBytes(Path.Combine(card, "R001.mov"), new byte[256 * 1024 + 3]);
        File.WriteAllBytes(Path.Combine(card, "sub", "R002.wav"), new byte[4096]);
        var destination = Directory.CreateDirectory(Path.Combine(_root, "dst")).FullName;

        // The first node returned for the dropped card is the source; its Identifier is what later
        // picks this card's transfer out of _engine.Transfers.
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();

        // Polls every 50 ms for up to 60 seconds until the transfer exists and has an EndTime; on
        // timeout, the assertion below fails instead of the test hanging.
        var deadline = DateTime.Now.AddSeconds(60);
        ITransfer transfer;
        do
        {
            Thread.Sleep(50);
            transfer = _engine.Transfers.OfType<ITransfer>().FirstOrDefault(t => t.SourceNode.Identifier == source.Identifier);
        }
        while ((transfer?.EndTime == null) && DateTime.Now < deadline);

        Assert.NotNull(transfer?.EndTime);
        return transfer;
    }

    [Fact]
    public void ReportsCliTurnsATransfersJsonLogIntoAnHtmlReport()
    {
        var transfer = CopyCard();
        // The JSON log is copied into one day folder, and a second, empty day folder is created
        // beside it, so the selection has to pick out the right day.
        var logFolder = Directory.CreateDirectory(Path.Combine(_root, "Transfer Logs", "2026-12-14")).FullName;
        File.Copy(transfer.TransferLogJson, Path.Combine(logFolder, Path.GetFileName(transfer.TransferLogJson)));
        Directory.CreateDirectory(Path.Combine(_root, "Transfer Logs", "2026-12-13"));
        var report = Path.Combine(_root, "Reports", "OffShoot Report 2026-12-14.html");
        // Ctrl+L's browser with one day ticked: its Generate report button hands the root to ReportHelper.GenerateReport.
        var logs = new LocalIndexRoot(Path.Combine(_root, "Transfer Logs")) { SelectionMode = ViewMode.MultiFolderSelection };
        // Ticking one day in multi-folder mode should make GetSelectedItems return that day's
        // folder and nothing else.
        logs.Directories.Single(day => day.Name == "2026-12-14").SelectionState = SelectionState.TRUE;
        Assert.Equal(logFolder, Assert.Single(logs.GetSelectedItems().Result).FullPath);

        // The CLI beside the entry assembly, with the arguments ReportHelper.GenerateReport passes.
        var cli = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()!.Location)!, "reports-cli.exe"))
        {
            // Standard error is redirected so that a failing CLI's message becomes the text of the
            // exit-code assertion.
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The settings argument is JSON in which LogoPathAbsolute and Note serialize as null; only
        // Title is set, and it should appear as the report's h1.
        foreach (var argument in new[] { "generate", "-d", logFolder, "-o", report, "--generated-by", "OffShoot 1.0.0 - on Unknown",
                     "--settings", JsonConvert.SerializeObject(new { LogoPathAbsolute = (string)null, Title = "Shoot Day 1", Note = (string)null }) })
            cli.ArgumentList.Add(argument);
        using var process = Process.Start(cli);
        // Standard error is read to the end before WaitForExit, because waiting first could block
        // if the CLI fills the pipe buffer.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.True(process.ExitCode == 0, error);
        var html = File.ReadAllText(report);
        Assert.Contains("<h1>Shoot Day 1</h1>", html);
        Assert.Contains("Generated by OffShoot 1.0.0 - on Unknown", html);
        Assert.Contains("CARD_R &rarr; ", html);
        Assert.Contains("R001.mov", html);
        Assert.Contains("R002.wav", html);
        // Two files totalling 260.00 KB, both verified, match what CopyCard wrote.
        Assert.Contains("2 (260.00 KB): 2 verified", html);
    }
}
