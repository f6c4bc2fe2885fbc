/*
 * Tests that values set through SettingProvider change what the engine does: automatic sources and
 * destinations when a volume is connected, ejecting a source drive after its transfers, automatic
 * checkpointing chosen by a volume pattern, and single-source queuing. Set records each earlier
 * value in _restore, and Dispose puts them back in reverse order, then deletes UnpluggedFile and
 * the test's folder on the volume. StartAndReplug makes the automatic options act on a real
 * connect event by loading the drives, listing the volume in UnpluggedFile until it is gone, then
 * deleting the file and waiting for it to come back.
 */
using System.Collections.Specialized;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Storage;
using Newtonsoft.Json;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The settings dialog's automatic options and queuing as the engine reads them. The volume that
/// is connected is the machine's /dev/shm, unplugged and plugged in through the WMI watcher
/// stand-in's unplugged-disks.conf.
/// </summary>
[Collection("Engine")]
public class EngineSettingsTests : EngineTestBase
{
    private const string Volume = "/dev/shm";
    private static readonly string HedgeEnabledFile = Path.Combine(Volume, "HedgeEnabled", "HedgeEnabled.json");
    private readonly string _volumeFolder = Path.Combine(Volume, "offshoot-settings-" + Guid.NewGuid().ToString("N"));
    private readonly List<Action> _restore = new();

    public EngineSettingsTests() : base("settings") { }

    public override void Dispose()
    {
        File.Delete(UnpluggedFile);
        _restore.ForEach(restore => restore());
        try { Directory.Delete(_volumeFolder, true); } catch { }
        base.Dispose();
    }

    /// <summary>
    /// Sets the value as the settings dialog does; it is put back after the test.
    /// </summary>
    private void Set<T>(string key, T value)
    {
        var before = SettingProvider.Instance.GetValue<T>(key);
        // Insert(0) restores in reverse order, so a key set twice ends with the value from before
        // its first Set.
        _restore.Insert(0, () => SettingProvider.Instance.SetValue(key, before));
        SettingProvider.Instance.SetValue(key, value);
    }

    /// <summary>
    /// Loads the drives (the program's start), then unplugs the volume and plugs it in again.
    /// </summary>
    private void StartAndReplug(Func<bool> added)
    {
        _engine.LoadDrives(true);
        Assert.True(added());

        File.WriteAllText(UnpluggedFile, Volume + Environment.NewLine);
        // Waiting for the condition to stop holding as well means the later WaitFor(added) sees a
        // fresh addition, not what was left from the first load.
        WaitFor(() => !_engine.ConnectedStorage.Any(storage => storage.RootPath == Volume) && !added());
        File.Delete(UnpluggedFile);
        WaitFor(added);
    }

    [Fact]
    public void AConnectedDrivesFoldersThatThePatternNamesAndItsRecentSourceFoldersBecomeSources()
    {
        var name = Path.GetFileName(_volumeFolder);
        var reel = Directory.CreateDirectory(Path.Combine(_volumeFolder, "CLIPS", "REEL01")).FullName;
        Directory.CreateDirectory(Path.Combine(_volumeFolder, "CLIPS", "OTHER"));
        var recent = Directory.CreateDirectory(Path.Combine(_volumeFolder, "Day1")).FullName;
        Set("AutoSourceEnabled", true);
        // The pattern says "clips" while the folder is "CLIPS", so the match must ignore case; it
        // picks REEL01 but not OTHER.
        Set("AutoSourceSearchPattern", $@"*\{name}\clips\REEL*");
        Set("AutoSourceRecentEnabled", true);
        // Sets RecentSources to its own value only so it is restored after the test, since
        // AddRecentSource changes it without Set.
        Set("RecentSources", SettingProvider.Instance.GetValue<string>("RecentSources"));
        SettingProvider.Instance.AddRecentSource(Path.Combine(name, "Day1"));
        Set("AddSourceMode", AddSourceMode.INDEPENDENT);

        // Each source's paths are joined with "|" and the lists compared sorted, so each folder
        // must be a source of its own.
        StartAndReplug(() => _engine.Sources.Where(source => source.Storage.RootPath == Volume)
            .Select(source => string.Join("|", source.Paths)).Order().SequenceEqual(new[] { reel, recent }.Order()));
    }

    [Fact]
    public void AConnectedDriveMarkedAsAutoDestinationBecomesADestinationAtItsSelectedPath()
    {
        var backups = Directory.CreateDirectory(Path.Combine(_volumeFolder, "Backups")).FullName;
        Set("AutoDestinationEnabled", true);
        Directory.CreateDirectory(Path.GetDirectoryName(HedgeEnabledFile));
        // SelectedPath is relative to the volume root, e.g. "offshoot-settings-<guid>/Backups".
        File.WriteAllText(HedgeEnabledFile, JsonConvert.SerializeObject(new { Version = 1, AutoDestination = true, SelectedPath = Path.GetRelativePath(Volume, backups) }));
        try
        {
            StartAndReplug(() => _engine.Destinations.Any(destination => destination.Paths.SequenceEqual(new[] { backups })));
        }
        finally
        {
            File.Delete(HedgeEnabledFile);
            try { Directory.Delete(Path.GetDirectoryName(HedgeEnabledFile)); } catch { }
        }
    }

    [Fact]
    public void ASourceDriveIsEjectedOnceItsTransfersHaveCompleted()
    {
        Set("AutoEjectEnabled", true);
        var card = Path.Combine(_volumeFolder, "CARD");
        WriteFile(Path.Combine(card, "A001.mov"), 1024 * 1024 + 3, 1);
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("backup") });
        // The volume stands for a card in a reader, which can be ejected.
        ((Drive)source.Storage).IsEjectable = true;
        var ejecting = false;
        // |= keeps the flag true once EJECTING has been seen, even if the state moves on before
        // the test looks.
        source.Storage.PropertyChanged += (sender, e) => ejecting |= source.Storage.ProcessingState == StorageProcessingState.EJECTING;

        _engine.Transfer();

        Assert.Equal(JobStatus.Completed, WaitForTransfers(source, 1)[0].Status);
        WaitFor(() => ejecting);
    }

    [Fact]
    public void AutoCheckpointingChecksOnlyTheSourcesOnAVolumeThatItsPatternNames()
    {
        // CheckpointEnabled is off so only the automatic mode applies; "*shm" matches "/dev/shm"
        // but not the temp folder that Card("B001") lives in.
        Set("CheckpointEnabled", false);
        Set("CheckpointAutoEnabled", true);
        Set("CheckpointAutoEnabledMode", VerificationMode.ChecksumVerificationEnabled);
        Set("CheckpointAutoEnabledSearchPattern", "*shm");
        var card = Path.Combine(_volumeFolder, "CARD");
        WriteFile(Path.Combine(card, "A001.mov"), 1024 * 1024 + 3, 1);
        var named = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        var other = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card("B001") })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("backup") });

        _engine.Transfer();

        Assert.Equal(TransferType.Verify, WaitForTransfers(named, 1)[0].TransferType);
        Assert.NotEqual(TransferType.Verify, WaitForTransfers(other, 1)[0].TransferType);
    }

    [Fact]
    public void WithSingleSourceQueuingASourcesTransfersStartOnlyOnceTheOtherSourcesHaveEnded()
    {
        Set("Queuing", QueuingType.SINGLESOURCE);
        var first = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card("A001") })[0];
        var second = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card("B001") })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("backup1") });
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("backup2") });
        // Counts transfers that turn Waiting while another source's transfer has started (Status
        // not None) and not ended; handlers run on engine threads, hence Interlocked.
        var overlaps = 0;
        NotifyCollectionChangedEventHandler watch = (sender, e) =>
        {
            foreach (var transfer in e.NewItems?.OfType<ITransfer>() ?? [])
            {
                transfer.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(ITransfer.Status) && transfer.Status == JobStatus.Waiting
                        && _engine.Transfers.OfType<ITransfer>().Any(other => other.SourceNode.Identifier != transfer.SourceNode.Identifier && other.EndTime == null && other.Status != JobStatus.None))
                        Interlocked.Increment(ref overlaps);
                };
            }
        };
        _engine.Transfers.CollectionChanged += watch;
        try
        {
            _engine.Transfer();

            // Two destinations give each source two transfers.
            Assert.All(WaitForTransfers(first, 2).Concat(WaitForTransfers(second, 2)), transfer => Assert.Equal(JobStatus.Completed, transfer.Status));
            Assert.Equal(0, overlaps);
        }
        finally
        {
            // Unsubscribed in finally because the engine instance outlives this test.
            _engine.Transfers.CollectionChanged -= watch;
        }
    }
}
