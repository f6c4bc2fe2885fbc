using BusinessLogic.Engine;
using FenleNex.Win.SharedDependencies.HermesController;
using Newtonsoft.Json.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Preset;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// Presets and workflows, the sidecars a transfer writes, and the metadata and thumbnail job,
/// each through the engine as the program joins them. The engine, the workflow provider and Hermes
/// are one instance each: the tests run apart from the engine's others and leave no preset
/// selected and Hermes not set up.
/// </summary>
public abstract class PresetsAndSidecarsTestsBase : EngineTestBase
{
    protected PresetsAndSidecarsTestsBase() : base("presets")
    {
    }

    public override void Dispose()
    {
        // Back to no presets: the provider then selects the default workflow from the settings.
        SettingProvider.Instance.DeleteValue("PresetsLocation");
        SettingProvider.Instance.SetValue("SidecarMHL", false);
        SettingProvider.Instance.SetValue("IconikEnabled", false);
        SettingProvider.Instance.SetValue("IconikExtensions", string.Empty);
        SettingProvider.Instance.SetValue("IconikDestinations", string.Empty);
        SettingProvider.Instance.DeleteValue("IconikElements");
        WorkFlowProvider.Instance.LoadWorkFlows();
        // Hermes back to not set up, as the other tests find it.
        HermesController.Instance.Initialize(null, Path.Combine(_root, "hermes-cache"), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        base.Dispose();
    }

    protected override string Card(string name)
    {
        var card = Folder(name);
        File.WriteAllBytes(Path.Combine(card, "A001.mov"), Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray());
        Directory.CreateDirectory(Path.Combine(card, "sub"));
        File.WriteAllText(Path.Combine(card, "sub", "A002.wav"), "sound");
        return card;
    }

    protected ITransfer TransferOne(Node source) => Assert.Single(WaitForTransfers(source, 1));
}

/// <summary>
/// Presets and sidecars through the engine, in the engine's collection.
/// </summary>
[Collection("Engine")]
public class PresetsAndSidecarsTests : PresetsAndSidecarsTestsBase
{
    /// <summary>
    /// A preset the settings save is a file in the presets folder; loaded back and selected, its
    /// folder format (date and label variables) names the folder the transfer copies into.
    /// </summary>
    [Fact]
    public void SavedPresetLoadsBackAndItsFolderFormatNamesTheDestinationFolder()
    {
        var presets = Folder("presets");
        SettingProvider.Instance.SetValue("PresetsLocation", presets);
        var provider = WorkFlowProvider.Instance;
        provider.LoadWorkFlows();
        Assert.False(provider.PresetsUsed);

        var workFlow = WorkFlowProvider.GetDefaultWorkFlows().OfType<WorkFlowCopy>().First();
        workFlow.Name = "Shoot day";
        workFlow.FolderFormat = "{YYYY}-{MM}-{DD}_{Source Name}";
        workFlow.LabelPattern = "Day1_{Source Name}";
        provider.SaveWorkFlow(workFlow);

        var saved = Assert.Single(PresetHelper.LoadPresets(presets));
        Assert.Equal("Shoot day.hedge", saved.FileName);
        Assert.Equal("{YYYY}-{MM}-{DD}_{Source Name}", saved.FolderPattern);
        Assert.True(File.Exists(Path.Combine(presets, "Shoot day.hedge")));
        Assert.True(provider.PresetsUsed);
        Assert.Equal("Shoot day", provider.SelectedPreset.Name);
        Assert.Equal("Day1_{Source Name}", provider.SelectedPreset.LabelPattern);

        var card = Card("CARD_P");
        var destination = Folder("dst");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        var today = DateTime.Now;
        _engine.Transfer();
        var transfer = TransferOne(source);

        Assert.Equal(JobStatus.Completed, transfer.Status);
        var copy = Path.Combine(destination, $"{today:yyyy-MM-dd}_Day1_CARD_P");
        Assert.Equal(copy, transfer.FinalDestinationRoot);
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "A001.mov")), File.ReadAllBytes(Path.Combine(copy, "A001.mov")));
    }

    /// <summary>
    /// With MHL sidecars and iconik on, each copied file gets "&lt;file&gt;.mhl" with its checksum,
    /// and each file of an iconik extension "&lt;file&gt;.json" with the iconik elements' values.
    /// </summary>
    [Fact]
    public void TransferWithMhlAndIconikSidecarsWritesThemBesideTheFiles()
    {
        SettingProvider.Instance.SetValue("SidecarMHL", true);
        SettingProvider.Instance.SetValue("IconikEnabled", true);
        SettingProvider.Instance.SetValue("IconikElements", "{YYYY}{MM}");
        SettingProvider.Instance.SetValue("IconikExtensions", ".mov");
        Assert.True(SettingProvider.Instance.GetValue<bool>("LogEnabled"));

        var card = Card("CARD_I");
        var destination = Folder("dst");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();
        var transfer = TransferOne(source);
        Assert.Equal(JobStatus.Completed, transfer.Status);

        var copy = transfer.FinalDestinationRoot;
        var clip = File.ReadAllBytes(Path.Combine(card, "A001.mov"));
        var checksum = Convert.ToHexString(System.IO.Hashing.XxHash64.Hash(clip)).ToLowerInvariant();
        var mhl = File.ReadAllText(Path.Combine(copy, "A001.mov.mhl"));
        Assert.Contains("<file>A001.mov</file>", mhl);
        Assert.Contains(checksum, mhl);
        Assert.Contains("<size>200000</size>", mhl);
        Assert.True(File.Exists(Path.Combine(copy, "sub", "A002.wav.mhl")));

        var iconik = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(copy, "A001.mov.json")));
        Assert.Equal(DateTime.Now.ToString("yyyy"), (string)iconik["metadata_values"]["YYYY"]["field_values"][0]["value"]);
        Assert.Equal(DateTime.Now.ToString("MM"), (string)iconik["metadata_values"]["MM"]["field_values"][0]["value"]);
        // Only the listed extensions get an iconik sidecar.
        Assert.False(File.Exists(Path.Combine(copy, "sub", "A002.wav.json")));
    }

    /// <summary>
    /// The presets folder as the provider loads it: a preset of the first file format (no
    /// version) is upgraded and written back, also with a review parameter that has no default
    /// value, an unreadable file is skipped without stopping the
    /// others, an unnamed preset takes its file's name, and a preset with a source review (Pro)
    /// is not offered without the Pro option.
    /// </summary>
    [Fact]
    public void PresetsFolderUpgradesOldFilesSkipsUnreadableOnesAndNamesUnnamedPresets()
    {
        var presets = Folder("presets");
        File.WriteAllText(Path.Combine(presets, "Old.hedge"), "[{\"folderPattern\":\"{Source Name}_old\",\"renamePattern\":\"{File Name}\",\"labelPattern\":\"\"}]");
        File.WriteAllText(Path.Combine(presets, "Broken.hedge"), "this is no preset");
        // An old review parameter may have no default value.
        File.WriteAllText(Path.Combine(presets, "OldReview.hedge"), "[{\"folderPattern\":\"{Camera}\",\"renamePattern\":\"{File Name}\",\"labelPattern\":\"\"," +
            "\"sourceReviewParameters\":[{\"parameterName\":\"{Camera}\"}]}]");
        File.WriteAllText(Path.Combine(presets, "Two.offshoot"),
            "[{\"version\":\"1.0\",\"name\":\"Day\",\"folderPattern\":\"{Source Name}\",\"renamePattern\":\"{File Name}\",\"labelPattern\":\"\"}," +
            "{\"version\":\"1.0\",\"folderPattern\":\"{Source Name}_two\",\"renamePattern\":\"{File Name}\",\"labelPattern\":\"\"}]");
        // A source review is a Pro option: unlicensed, as here, such a preset is not offered.
        File.WriteAllText(Path.Combine(presets, "Review.hedge"),
            "[{\"version\":\"1.0\",\"name\":\"Review\",\"folderPattern\":\"{Camera}\",\"renamePattern\":\"{File Name}\",\"labelPattern\":\"\"," +
            "\"sourceReviewElements\":[{\"name\":\"{Camera}\",\"type\":\"text\",\"defaultValue\":\"A\"}]}]");
        SettingProvider.Instance.SetValue("PresetsLocation", presets);
        Assert.False(SettingProvider.Instance.AllowProOption);
        Assert.Equal(5, PresetHelper.LoadPresets(presets).Count);

        var provider = WorkFlowProvider.Instance;
        provider.LoadWorkFlows("Old");

        Assert.Equal(new[] { "Day", "Old", "Two - 0" }, provider.Presets.Select(preset => preset.Name).ToArray());
        Assert.Equal("Old", provider.SelectedPreset.Name);
        Assert.Equal("{Source Name}_old", provider.SelectedPreset.FolderFormat);
        Assert.Equal("{Source Name}_two", provider.Presets.Single(preset => preset.Name == "Two - 0").FolderFormat);
        // The upgraded file now carries the current format's version.
        Assert.Equal("1.0", (string)JArray.Parse(File.ReadAllText(Path.Combine(presets, "Old.hedge")))[0]["version"]);
        Assert.Equal("1.0", (string)JArray.Parse(File.ReadAllText(Path.Combine(presets, "OldReview.hedge")))[0]["version"]);
        Assert.Equal("this is no preset", File.ReadAllText(Path.Combine(presets, "Broken.hedge")));
    }

    /// <summary>
    /// Iconik sidecars go only to the destinations the iconik settings' patterns match; MHL sidecars need the
    /// logs on as well.
    /// </summary>
    [Fact]
    public void SidecarsFollowTheIconikDestinationsAndTheLogSetting()
    {
        SettingProvider.Instance.SetValue("SidecarMHL", true);
        SettingProvider.Instance.SetValue("LogEnabled", false);
        SettingProvider.Instance.SetValue("IconikEnabled", true);
        SettingProvider.Instance.SetValue("IconikElements", "{YYYY}");
        SettingProvider.Instance.SetValue("IconikDestinations", "*ingest*");
        try
        {
            var card = Card("CARD_D");
            var ingest = Folder("ingest_raid");
            var backup = Folder("backup");
            var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
            _engine.HandleDroppedNode(_engine.Destinations, null, new[] { ingest });
            _engine.HandleDroppedNode(_engine.Destinations, null, new[] { backup });
            _engine.Transfer();

            var deadline = DateTime.Now.AddSeconds(60);
            List<ITransfer> transfers;
            do
            {
                Thread.Sleep(50);
                transfers = _engine.Transfers.OfType<ITransfer>().Where(transfer => transfer.SourceNode.Identifier == source.Identifier).ToList();
            }
            while ((transfers.Count < 2 || transfers.Any(transfer => transfer.EndTime == null)) && DateTime.Now < deadline);
            Assert.Equal(2, transfers.Count);
            Assert.All(transfers, transfer => Assert.Equal(JobStatus.Completed, transfer.Status));

            var ingestCopy = Path.Combine(ingest, "CARD_D");
            var backupCopy = Path.Combine(backup, "CARD_D");
            // No extensions named: every file of the named destination gets one.
            Assert.True(File.Exists(Path.Combine(ingestCopy, "A001.mov.json")));
            Assert.True(File.Exists(Path.Combine(ingestCopy, "sub", "A002.wav.json")));
            Assert.Empty(Directory.GetFiles(backupCopy, "*.json", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(_root, "*.mhl", SearchOption.AllDirectories));
        }
        finally
        {
            SettingProvider.Instance.SetValue("LogEnabled", true);
        }
    }
}

/// <summary>
/// The metadata and thumbnail job through the engine. It starts the Hermes stand-in, so it runs
/// outside the parallel collections (the service tests' pipe timing does not stand processes
/// started beside it), and so also apart from the engine's collection.
/// </summary>
[Collection("Outside processes")]
public class MetadataAndThumbnailTests : PresetsAndSidecarsTestsBase
{
    private static JArray WaitForClipData(ITransfer transfer, LANRINIAEngineProvider engine)
    {
        var clips = (JArray)JObject.Parse(File.ReadAllText(transfer.TransferLogJson))["clips"];
        var deadline = DateTime.Now.AddSeconds(60);
        while ((engine.MetadatAndThumbnailJobsInProgressCount > 0 || clips.Any(clip => !File.Exists((string)clip["jsonLocation"]))) && DateTime.Now < deadline)
        {
            Thread.Sleep(50);
        }
        return clips;
    }

    /// <summary>
    /// With media in the reports, the source's clips are indexed through Hermes; once copied, the
    /// metadata and thumbnail job writes each clip's metadata JSON and asks Hermes (the stand-in)
    /// for its still, named by the clip's id where the transfer's JSON log expects it.
    /// </summary>
    [Fact]
    public void MetadataAndThumbnailJobWritesEachClipsMetadataAndAsksForItsThumbnail()
    {
        var hermes = Path.Combine(AppContext.BaseDirectory, "hermes.exe");
        Assert.True(File.Exists(hermes));
        HermesController.Instance.Initialize(hermes, Path.Combine(_root, "hermes-cache"), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        Assert.True(SettingProvider.Instance.GetValue<bool>("ReportingMedia"));

        var card = Card("CARD_M");
        var destination = Folder("dst");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();
        var transfer = TransferOne(source);
        Assert.Equal(JobStatus.Completed, transfer.Status);

        var clips = WaitForClipData(transfer, _engine);
        Assert.Equal(0, _engine.MetadatAndThumbnailJobsInProgressCount);
        Assert.Equal(new[] { "A001", "A002" }, clips.Select(clip => (string)clip["name"]).OrderBy(name => name));
        foreach (var clip in clips)
        {
            var asset = Assert.Single((JArray)clip["assets"]);
            Assert.Equal("verified", (string)asset["result"]);

            // The metadata is that of the copy on the destination.
            var metadata = JObject.Parse(File.ReadAllText((string)clip["jsonLocation"]));
            var copy = Path.Combine(transfer.FinalDestinationRoot, (string)clip["name"] == "A001" ? "A001.mov" : Path.Combine("sub", "A002.wav"));
            Assert.Equal(copy, (string)metadata["filePath"]);
            Assert.Equal(new FileInfo(copy).Length, (long)metadata["metaData"]["fileSize"]);

            // The still was asked for under the clip's id, where the log points.
            Assert.Equal($"{(string)clip["id"]}_0.jpg", Path.GetFileName((string)clip["thumbnailLocation"]));
            Assert.True(File.Exists((string)clip["thumbnailLocation"]));
        }

        // Run again, as the plan makes it, with only the last clip's still gone: that one is made
        // again after the first clip's was found in place.
        var lastThumbnail = (string)clips.Last()["thumbnailLocation"];
        File.Delete(lastThumbnail);
        var again = new ExecutionLogic.Job.MetadataAndThumbnailJob(new SourceNode(transfer.DestinationNode, transfer.FinalDestinationRoot), transfer.TransferGroup.Clips, transfer.TransferLogJson);
        again.Execute(null);
        WaitFor(() => again.Status != JobStatus.INITIAL && again.Status != JobStatus.EXECUTING);
        Assert.Equal(JobStatus.Completed, again.Status);
        Assert.True(File.Exists(lastThumbnail));
    }

    /// <summary>
    /// Without the Hermes tool the copy goes on: no clips are found, the JSON log lists the files
    /// alone and no metadata job is started.
    /// </summary>
    [Fact]
    public void WithoutHermesTheTransferCompletesWithoutClipsOrMetadataJob()
    {
        HermesController.Instance.Initialize(Path.Combine(_root, "no-hermes.exe"), Path.Combine(_root, "hermes-cache"), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        var card = Card("CARD_N");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });
        _engine.Transfer();
        var transfer = TransferOne(source);

        Assert.Equal(JobStatus.Completed, transfer.Status);
        var log = JObject.Parse(File.ReadAllText(transfer.TransferLogJson));
        Assert.Empty((JArray)log["clips"]);
        Assert.Equal(2, ((JArray)log["files"]).Count);
        Thread.Sleep(200);
        Assert.Equal(0, _engine.MetadatAndThumbnailJobsInProgressCount);
    }
}
