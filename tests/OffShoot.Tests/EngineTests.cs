/*
 * Tests of the engine's transfer. Most tests drop a card as the source and one or more folders or
 * drive objects as destinations into the shared engine, start the transfer, and wait through the
 * base class until every transfer of that source has ended. They then check the status, the copied
 * bytes and the logs. Settings that shape a transfer are set just around the call that starts it
 * and put back in a finally block. Private Drive subclasses sit between the engine and a
 * destination or card folder: one alters the bytes written, one counts listings of the card, and
 * two block on a ManualResetEventSlim so a test can cancel at a known point and then open the
 * gate.
 */
using System.IO.Hashing;
using System.Security.Cryptography;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The engine's transfer, as the drop zones and the automation drive it. The engine is one
/// instance, so these tests run one after the other; each empties its lists before and after.
/// Unlicensed here, so transfers run in one GB mode: every source but the limit test's stays far below the limit.
/// </summary>
[Collection("Engine")]
public class EngineTests : EngineTestBase
{
    /// <summary>
    /// The name only prefixes the temp folder; the base constructor makes that folder and empties
    /// the engine's lists.
    /// </summary>
    public EngineTests() : base("engine")
    {
    }

    /// <summary>
    /// Hashes the test's own copy of the bytes so it can be compared with what the engine wrote.
    /// Convert.ToHexString gives uppercase, so the result is lowered because the assertions search
    /// the logs for the lowercase form. The default arm covers XXH64 and any value not listed.
    /// </summary>
    private static string Checksum(HashTypeEnum hashType, byte[] data) => Convert.ToHexString(hashType switch
    {
        HashTypeEnum.MD5 => MD5.HashData(data),
        HashTypeEnum.SHA1 => SHA1.HashData(data),
        HashTypeEnum.XXH3 => XxHash3.Hash(data),
        HashTypeEnum.XXH128 => XxHash128.Hash(data),
        _ => XxHash64.Hash(data),
    }).ToLowerInvariant();

    [Fact]
    public void DroppedSourceIsCopiedToTwoDestinationsVerifiedAndReported()
    {
        // Card writes a clip of 3 MiB + 17 bytes (3145745) and a 4096-byte sound file in "sub".
        var card = Card("CARD_A");
        var destinations = new[] { Folder("dst1"), Folder("dst2") };

        // The node argument is null and a path is given, so the engine makes the node from the
        // path. The single path gives one source, taken as [0].
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        foreach (var destination in destinations)
        {
            // Each call adds one destination, so the source has two pairs to copy.
            _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        }
        Assert.True(_engine.TransferPossible);
        // A null result means no refusal, matching TransferPossible above.
        Assert.Null(_engine.ValidateTransferPossible());

        _engine.Transfer();
        // Two transfers are expected, one for each destination, and both must have an end time.
        var transfers = WaitForTransfers(source, 2);

        var clip = File.ReadAllBytes(Path.Combine(card, "A001.mov"));
        foreach (var transfer in transfers)
        {
            Assert.Equal(JobStatus.Completed, transfer.Status);
            // The default folder format is the source name.
            var copy = Path.Combine(transfer.DestinationNode.Path, "CARD_A");
            // The folder format is the default one, so the root is the destination path plus the
            // card's folder name.
            Assert.Equal(copy, transfer.FinalDestinationRoot);
            Assert.Equal(clip, File.ReadAllBytes(Path.Combine(copy, "A001.mov")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(card, "sub", "A002.wav")), File.ReadAllBytes(Path.Combine(copy, "sub", "A002.wav")));
            // Each folder made on the destination is reported with its destination path.
            var folders = transfer.ProcessResults.OfType<ExecutionLogic.Process.CopyDirectoryResultSucces>().ToList();
            // Without NotEmpty, the All check below would pass on an empty list.
            Assert.NotEmpty(folders);
            // Every reported folder must lie under the copy root, for example dst1/CARD_A/sub.
            Assert.All(folders, folder => Assert.StartsWith(copy, folder.Destination));

            // The transfer log (beside the app's and on the destination), the JSON log and the
            // MHL carry the checksums, xxHash64 by default.
            var checksum = Checksum(HashTypeEnum.XXH64, clip);
            Assert.Contains(checksum, File.ReadAllText(transfer.TransferLog));
            Assert.Contains(checksum, File.ReadAllText(transfer.TransferLogJson));
            // Assert.Single fails on zero or on several .txt logs in the destination's "Transfer
            // Logs" folder, and returns the one found.
            var destinationLog = Assert.Single(Directory.GetFiles(Path.Combine(transfer.DestinationNode.Path, "Transfer Logs"), "*.txt"));
            Assert.Contains(checksum, File.ReadAllText(destinationLog));
            // The MHL file is looked for in the "ascmhl" folder inside the copy root, not at the
            // destination's top.
            var mhl = Assert.Single(Directory.GetFiles(Path.Combine(copy, "ascmhl"), "*.mhl"));
            Assert.Contains(checksum, File.ReadAllText(mhl));
        }

        // Once copied, the pair gives no new transfer.
        Assert.False(_engine.TransferPossible);
    }

    [Fact]
    public void DestinationThatAlreadyHoldsTheCopyGetsNothingWrittenAgain()
    {
        // First pass: a normal copy that must end Completed before the same folder is offered
        // again.
        var card = Card("CARD_S");
        var destination = Folder("dst");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();
        Assert.Equal(JobStatus.Completed, WaitForTransfers(source, 1)[0].Status);

        // The same folder dropped again is a new destination; its files have the source's size and
        // times, so each is skipped and the transfer ends rolled back, with nothing renamed.
        _engine.ResetNodes("Destinations");
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();
        // The source now has two transfers, and the last one in the list is taken as the new one.
        var again = WaitForTransfers(source, 2).Last();

        Assert.Equal(JobStatus.Rolled_Back, again.Status);
        // With every file skipped, the test expects every key of ProcessList to be negative.
        Assert.All(again.ProcessList.Keys, index => Assert.True(index < 0));
        // Directory.GetFiles lists only the top level, so A002.wav in sub is not seen. A renamed
        // second copy of the clip would show up here as a second name.
        Assert.Equal(new[] { "A001.mov" }, Directory.GetFiles(Path.Combine(destination, "CARD_S")).Select(Path.GetFileName));
    }

    /// <summary>
    /// The four cases cover the choices other than XXH64, which the first test checks as the
    /// default.
    /// </summary>
    [Theory]
    [InlineData(HashTypeEnum.MD5)]
    [InlineData(HashTypeEnum.SHA1)]
    [InlineData(HashTypeEnum.XXH3)]
    [InlineData(HashTypeEnum.XXH128)]
    public void HashingSettingPicksTheChecksum(HashTypeEnum hashType)
    {
        var card = Card("CARD_H");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });

        // The value is stored before Transfer and removed right after it returns.
        SettingProvider.Instance.SetValue("HashingHashType", hashType);
        try
        {
            _engine.Transfer();
        }
        finally
        {
            // The transfer may still be running when the setting is deleted, so the test passes
            // only if the hash type was taken when the transfer started.
            SettingProvider.Instance.DeleteValue("HashingHashType");
        }
        var transfer = WaitForTransfers(source, 1)[0];

        Assert.Equal(JobStatus.Completed, transfer.Status);
        // The log must hold the clip's checksum in the chosen algorithm, computed by Checksum
        // above.
        Assert.Contains(Checksum(hashType, File.ReadAllBytes(Path.Combine(card, "A001.mov"))), File.ReadAllText(transfer.TransferLog));
    }

    /// <summary>
    /// Starts the transfers with checkpoint on (the source is read twice); the setting is put back after.
    /// </summary>
    private void TransferWithCheckpoint()
    {
        // The current value is kept so the setting can be put back exactly, not just cleared.
        var checkpointEnabled = SettingProvider.Instance.GetValue<bool>("CheckpointEnabled");
        SettingProvider.Instance.SetValue("CheckpointEnabled", true);
        try
        {
            _engine.Transfer();
        }
        finally
        {
            // Restored in finally so that a throw from Transfer still leaves checkpoint as it was
            // for later tests. As with the hash type, the engine must have read it when the
            // transfer started.
            SettingProvider.Instance.SetValue("CheckpointEnabled", checkpointEnabled);
        }
    }

    [Fact]
    public void WithCheckpointTheSourceIsReadTwiceAndBothReadsAgree()
    {
        var card = Card("CARD_K");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });

        TransferWithCheckpoint();
        var transfer = WaitForTransfers(source, 1)[0];

        Assert.Equal(JobStatus.Completed, transfer.Status);
        // Checkpoint turns the transfer into a Verify transfer; its copy must still match the clip
        // byte for byte.
        Assert.Equal(TransferType.Verify, transfer.TransferType);
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "A001.mov")), File.ReadAllBytes(Path.Combine(transfer.FinalDestinationRoot, "A001.mov")));
    }

    [Fact]
    public void UnreadableSourceFileFailsTheTransferAndIsNamedInItsLog()
    {
        var card = Card("CARD_U");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });

        // Another program holds the clip open without sharing it, so it can not be read.
        List<ITransfer> transfers;
        // FileShare.None with ReadWrite access keeps every other opener out, the engine included,
        // for as long as the stream is open.
        using (new FileStream(Path.Combine(card, "A001.mov"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Both the start and the wait run inside the using block, so the clip stays locked
            // until the transfer has ended.
            _engine.Transfer();
            transfers = WaitForTransfers(source, 1);
        }

        var transfer = transfers[0];
        // The other file was copied, so the transfer ends aborted rather than completed.
        Assert.Equal(JobStatus.Aborted, transfer.Status);
        // The locked clip must be missing from the copy, while the sound file in sub is copied
        // whole.
        Assert.False(File.Exists(Path.Combine(transfer.FinalDestinationRoot, "A001.mov")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "sub", "A002.wav")), File.ReadAllBytes(Path.Combine(transfer.FinalDestinationRoot, "sub", "A002.wav")));
        var log = File.ReadAllText(transfer.TransferLog);
        Assert.Contains("Could not transfer", log);
        // The search starts at the failure message, so the file name must appear after it and not
        // only earlier in the log. The Contains just before ensures IndexOf does not return -1.
        Assert.Contains("A001.mov", log.Substring(log.IndexOf("Could not transfer")));
    }

    [Fact]
    public void CopyThatReadsBackDifferentFailsTheTransferAndIsNamedInItsLog()
    {
        var card = Card("CARD_V");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        var destination = Folder("dst");
        // A ready-made node over a CorruptingDrive is passed and the paths are null, so every
        // write to this destination goes through the drive's stream.
        _engine.HandleDroppedNode(_engine.Destinations, new Node(new CorruptingDrive(destination), new[] { destination }), null);

        _engine.Transfer();
        var transfer = WaitForTransfers(source, 1)[0];

        // The flipped first byte of each file makes the read-back differ, which must end as FAILED
        // with the verification reason.
        Assert.Equal(JobStatus.FAILED, transfer.Status);
        Assert.Equal(TransferJobFailureReason.VERIFICATIONFAILED, transfer.FailureReason);
        var log = File.ReadAllText(transfer.TransferLog);
        Assert.Contains("Failed verification", log);
        // The same search as in the unreadable-file test, this time starting at the verification
        // failure.
        Assert.Contains("A001.mov", log.Substring(log.IndexOf("Failed verification")));
    }

    [Fact]
    public void CancelStopsARunningTransferAndLeavesItCanceled()
    {
        var card = Card("CARD_C");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        var destination = Folder("dst");
        // GatedDrive holds the first write to this destination until the test sets its Gate.
        var drive = new GatedDrive(destination);
        _engine.HandleDroppedNode(_engine.Destinations, new Node(drive, new[] { destination }), null);

        _engine.Transfer();
        // Writing is set once a write is held. Wait returns false after 30 seconds, which fails
        // the test instead of hanging it.
        Assert.True(drive.Writing.Wait(TimeSpan.FromSeconds(30)));
        // With one destination the source has exactly one transfer; Single fails otherwise.
        var running = TransfersOf(source).Single();
        // Cancel is called while the copy is held mid-write, so it meets a transfer that is still
        // running.
        running.Cancel();
        // Without opening the gate, the held write would block forever, because Gate.Wait has no
        // timeout. Once set, the event stays set, so later writes pass straight through.
        drive.Gate.Set();

        var transfer = WaitForTransfers(source, 1)[0];
        Assert.Equal(JobStatus.CANCELED, transfer.Status);
        // The log is searched without regard to case.
        Assert.Contains("CANCELED", File.ReadAllText(transfer.TransferLog), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// A card copied to two destinations, the first of which holds its first write at a gate.
    /// </summary>
    private (Node source, Node gated, GatedDrive drive) StartGatedTransferToTwoDestinations(string name)
    {
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card(name) })[0];
        var destination = Folder("dst1");
        var drive = new GatedDrive(destination);
        // The node is kept so its Identifier can pick out the gated transfer from the two.
        var gated = _engine.HandleDroppedNode(_engine.Destinations, new Node(drive, new[] { destination }), null)[0];
        // The second destination is a plain folder with no gate, so its copy can run on.
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst2") });
        _engine.Transfer();
        // Returns only after the gated destination has its first write held, so its transfer is
        // surely running.
        Assert.True(drive.Writing.Wait(TimeSpan.FromSeconds(30)));
        return (source, gated, drive);
    }

    [Fact]
    public void CancelOfOneDestinationLetsTheOtherCompleteAndTheEngineGoIdle()
    {
        var (source, gated, drive) = StartGatedTransferToTwoDestinations("CARD_D");
        // Only the gated transfer is canceled; the one to dst2 is left alone.
        TransfersOf(source).Single(transfer => transfer.DestinationNode.Identifier == gated.Identifier).Cancel();
        // The gate is opened after the cancel so the held write can return and the cancel can take
        // effect.
        drive.Gate.Set();

        var transfers = WaitForTransfers(source, 2);
        // The gated transfer must end CANCELED, and the other must still end Completed.
        Assert.Equal(JobStatus.CANCELED, transfers.Single(transfer => transfer.DestinationNode.Identifier == gated.Identifier).Status);
        Assert.Equal(JobStatus.Completed, transfers.Single(transfer => transfer.DestinationNode.Identifier != gated.Identifier).Status);
        // The engine state follows the last transfer's end event.
        Assert.True(SpinWait.SpinUntil(() => _engine.EngineState == EngineState.IDLE, 5000));
    }

    [Fact]
    public void QuitCancelsEveryRunningTransfer()
    {
        var (source, _, drive) = StartGatedTransferToTwoDestinations("CARD_Q");
        // CancelAllJobs returns something to wait on; it is called while one write is still held
        // at the gate.
        var quit = _engine.CancelAllJobs();
        // Opening the gate lets the held write return, so the cancel of all jobs can finish.
        drive.Gate.Set();

        // Wait returns false if the cancel has not finished within 30 seconds.
        Assert.True(quit.Wait(TimeSpan.FromSeconds(30)));
        // Both transfers of the source must be CANCELED, the ungated one included.
        Assert.All(TransfersOf(source), transfer => Assert.Equal(JobStatus.CANCELED, transfer.Status));
        // The engine state follows the last transfer's end event.
        Assert.True(SpinWait.SpinUntil(() => _engine.EngineState == EngineState.IDLE, 5000));
    }

    [Fact]
    public void StopOfATransferThatIsJustStartingStopsItsCopy()
    {
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card("CARD_J") })[0];
        var destination = Folder("dst1");
        // IndexGatedDrive blocks in FileExists, the engine's look for an existing copy, before any
        // write to this destination.
        var drive = new IndexGatedDrive(destination);
        var gated = _engine.HandleDroppedNode(_engine.Destinations, new Node(drive, new[] { destination }), null)[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst2") });

        // Stopped while its group already looks at the destination, before the copy starts.
        _engine.Transfer();
        // Indexing is set on the first FileExists call, so the transfer is caught before its copy
        // has started.
        Assert.True(drive.Indexing.Wait(TimeSpan.FromSeconds(30)));
        var stopped = TransfersOf(source).Single(transfer => transfer.DestinationNode.Identifier == gated.Identifier);
        // The cancel lands while FileExists is still blocked.
        stopped.Cancel();
        // Opening the gate returns FileExists, and the stopped transfer must then not copy.
        drive.Gate.Set();

        var transfers = WaitForTransfers(source, 2);
        // A reference comparison picks the other transfer, the one to dst2.
        Assert.Equal(JobStatus.Completed, transfers.Single(transfer => transfer != stopped).Status);
        Assert.Equal(JobStatus.CANCELED, stopped.Status);
        // The stopped transfer must leave no clip at its root.
        Assert.False(File.Exists(Path.Combine(stopped.FinalDestinationRoot, "A001.mov")));
    }

    [Fact]
    public void UnlicensedTransferOverOneGbEndsLimited()
    {
        // A sparse clip of 1.2 GiB, so only the copy writes its bytes, and a small sound file.
        var card = Folder("CARD_G");
        // CreateNew throws if the file already exists, which cannot happen in a fresh temp folder.
        using (var clip = new FileStream(Path.Combine(card, "A001.mov"), FileMode.CreateNew))
        {
            // 1229 MiB is 1,288,699,904 bytes, about 1.2 GiB and about 205 MiB past 1 GiB, so the
            // clip crosses the unlicensed limit on its own.
            clip.SetLength(1229L * 1024 * 1024);
        }
        // A small second file, so the source holds more than the oversized clip.
        WriteFile(Path.Combine(card, "B001.wav"), 4096, 2);
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst") });

        // With checkpoint, the source is read twice as well.
        TransferWithCheckpoint();
        var transfer = WaitForTransfers(source, 1)[0];

        // The transfer must end LIMITED rather than FAILED or Aborted.
        Assert.Equal(JobStatus.LIMITED, transfer.Status);
        var log = File.ReadAllText(transfer.TransferLog);
        Assert.Contains("Status: Stopped", log);
        // The log must not report an inconsistency, although checkpoint reads the large source
        // twice.
        Assert.DoesNotContain("Inconsistent", log);
    }

    [Fact]
    public void NothingToTransferIsNoRefusalAndEachRefusalNamesWhatItRefuses()
    {
        // Without a source or a destination there is nothing to refuse (and nothing starts);
        // every refusal names what it refuses in its message.
        var card = Card("CARD_R");
        // Neither list holds anything yet, so there is nothing to refuse.
        Assert.Null(_engine.ValidateTransferPossible());

        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        // A source alone is still no refusal.
        Assert.Null(_engine.ValidateTransferPossible());

        // A destination inside the source would copy its own copy.
        var inside = _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Path.Combine(card, "sub") })[0];
        // The destination is the card's own sub folder, dropped just above.
        var refusal = _engine.ValidateTransferPossible();
        Assert.Equal(BlockingType.DESTINATION_NOT_AVAILABLE, refusal.Reason);
        // The refusal lists exactly one invalid destination, the same node object that was
        // dropped.
        Assert.Same(inside, Assert.Single(refusal.InvalidDestinations).DestinationNode);
        // The message names the offending path.
        Assert.Contains(Path.Combine(card, "sub"), refusal.GetUserMessage());

        // Clears only the destinations; the source stays for the checks below.
        _engine.ResetNodes("Destinations");
        var destination = Folder("dst");
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        // A folder outside the card is accepted.
        Assert.Null(_engine.ValidateTransferPossible());

        // A destination or source that went away is refused as well.
        Directory.Delete(destination);
        // The empty destination folder was deleted just above, so the refusal names the
        // destination first.
        Assert.Equal(BlockingType.DESTINATION_NOT_AVAILABLE, _engine.ValidateTransferPossible().Reason);
        // Removing the card as well turns the refusal to the source.
        Directory.Delete(card, true);
        var gone = _engine.ValidateTransferPossible();
        Assert.Equal(BlockingType.SOURCE_NOT_AVAILABLE, gone.Reason);
        // The refusal carries exactly one source, the dropped node itself.
        Assert.Same(source, Assert.Single(gone.Sources));
        // The message names the card by its folder name.
        Assert.Contains("CARD_R", gone.GetUserMessage());
    }

    [Fact]
    public void CardsStartedTogetherAreEachReadInOnePassForAllDestinations()
    {
        // Each card is wrapped in a ListCountingDrive rooted at its own folder.
        var drives = new[] { "CARD_1", "CARD_2" }.Select(name => new ListCountingDrive(Card(name))).ToList();
        // A node is made from each drive and its card path, so every listing of the card goes
        // through the counter.
        var sources = drives.Select(drive => _engine.HandleDroppedNode(_engine.Sources, new Node(drive, new[] { drive.Card }), null)[0]).ToList();
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst1") });
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst2") });

        // Both cards are started by a single call, each toward both destinations.
        _engine.Transfer(null, false);

        foreach (var source in sources)
        {
            // Each source has two transfers, one for each destination, and all must complete.
            Assert.All(WaitForTransfers(source, 2), transfer => Assert.Equal(JobStatus.Completed, transfer.Status));
        }
        // Each card must be listed once in total, not once for each destination (which would give
        // 2).
        Assert.All(drives, drive => Assert.Equal(1, drive.CardListings));
    }

    [Fact]
    public void SourceCounterOfThePresetAdvancesWithEachCardTransferred()
    {
        var provider = WorkFlowProvider.Instance;
        // Presets are read from and saved to the test's own folder while the test runs.
        SettingProvider.Instance.SetValue("PresetsLocation", Folder("presets"));
        try
        {
            // Loading from the new location picks up the presets found there.
            provider.LoadWorkFlows();
            // The first copy workflow among the defaults is used as the base for this preset.
            var workFlow = WorkFlowProvider.GetDefaultWorkFlows().OfType<WorkFlowCopy>().First();
            workFlow.Name = "Counter";
            // The folder becomes today's date and then the card name with the counter, for example
            // dst/<yyyy-MM-dd>/CARD_1_007.
            workFlow.FolderFormat = "{YYYY}-{MM}-{DD}/{Source Name}_{Source Counter}";
            // The counter is a three-digit string starting at 007.
            workFlow.Incrementer = "007";
            provider.SaveWorkFlow(workFlow);
            var destination = Folder("dst");
            // One destination serves all four cards.
            _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });

            // Two cards, one after the other, as the drop zone and Ctrl+Return take them.
            foreach (var (name, counter) in new[] { ("CARD_1", "007"), ("CARD_2", "008") })
            {
                // The cards are dropped one at a time; each runs to its end before the next is
                // dropped.
                var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card(name) })[0];
                // The review must pass, with no refusal, before each start.
                Assert.True(_engine.ReviewValid());
                Assert.Null(_engine.ValidateTransferPossible());
                _engine.Transfer(null, false);
                var transfer = WaitForTransfers(source, 1)[0];
                Assert.Equal(JobStatus.Completed, transfer.Status);
                // The first card takes 007 and the second 008.
                Assert.Equal(Path.Combine(destination, DateTime.Now.ToString("yyyy-MM-dd"), $"{name}_{counter}"), transfer.FinalDestinationRoot);
            }
            // After two cards the preset holds the next value: 007, then 008 were used, so it
            // reads 009.
            Assert.Equal("009", provider.SelectedPreset.Incrementer);

            // Two cards started together: the second counts one on, the preset goes past both.
            var cards = new[] { "CARD_3", "CARD_4" }.Select(name => _engine.HandleDroppedNode(_engine.Sources, null, new[] { Card(name) })[0]).ToList();
            // Both cards are started in a single call.
            _engine.Transfer(null, false);
            // Within one start the cards count on from 009 in list order: 009, then 010.
            foreach (var (card, counter) in cards.Zip(new[] { "009", "010" }))
            {
                var transfer = WaitForTransfers(card, 1)[0];
                Assert.Equal(JobStatus.Completed, transfer.Status);
                // The card's StandardLabel stands in the folder name here, where the card name is
                // not at hand.
                Assert.Equal(Path.Combine(destination, DateTime.Now.ToString("yyyy-MM-dd"), $"{card.StandardLabel}_{counter}"), transfer.FinalDestinationRoot);
            }
            // The preset moves past both cards, to 011.
            Assert.Equal("011", provider.SelectedPreset.Incrementer);
        }
        finally
        {
            SettingProvider.Instance.DeleteValue("PresetsLocation");
            // Reloading after the location is removed returns the presets to what the setting now
            // points at, for later tests.
            provider.LoadWorkFlows();
        }
    }

    [Fact]
    public void AutomationTransferCopiesThePathsUnderTheLabel()
    {
        var card = Card("CARD_T");
        var destination = Folder("dst");

        // This overload takes paths, not nodes, and a label. It adds the source and the
        // destination itself and starts the transfer.
        _engine.Transfer(new[] { card }, new[] { destination }, "Day 1");

        // The lists were emptied at the start, so the one source here is the one just added.
        var source = _engine.Sources.Single();
        Assert.Equal("Day 1", source.DisplayLabel);
        var transfer = WaitForTransfers(source, 1)[0];
        Assert.Equal(JobStatus.Completed, transfer.Status);
        // The label, not the card name, names the folder on the destination.
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "A001.mov")), File.ReadAllBytes(Path.Combine(destination, "Day 1", "A001.mov")));
    }

    /// <summary>
    /// A local disk whose writes come back altered: the first byte of every file written is
    /// flipped, as a failing card reader or cable would.
    /// </summary>
    private sealed class CorruptingDrive : Drive, IStreamProvider
    {
        public CorruptingDrive(string path) : base(path) { }

        /// <summary>
        /// Output streams asked for through IStreamProvider are the drive's own, wrapped so that
        /// the first byte written is flipped.
        /// </summary>
        Stream IStreamProvider.GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken)
            => new FlippingStream(GetOutputStream(fileName, fileInformation, bufferSize, useCache, randomAccess, cancellationToken));

        /// <summary>
        /// Other stream requests get the drive's own stream unaltered.
        /// </summary>
        Stream IStreamProvider.GetStream(string fileName, FileMode fileMode, FileAccess fileAccess) => GetStream(fileName, fileMode, fileAccess);

        private sealed class FlippingStream(Stream inner) : WrappingStream(inner)
        {
            /// <summary>
            /// Kept on each stream, so each file written gets exactly one flipped byte.
            /// </summary>
            private bool _flipped;

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (!_flipped && count > 0)
                {
                    // XOR with 0xFF always changes the byte, for example 0x3C becomes 0xC3.
                    buffer[offset] ^= 0xFF;
                    // Set only when count is above zero, so an empty first write does not use up
                    // the flip.
                    _flipped = true;
                }
                base.Write(buffer, offset, count);
            }
        }
    }

    /// <summary>
    /// A local disk holding a card, that counts how often the card's own folder is listed: once a pass over it.
    /// </summary>
    private sealed class ListCountingDrive : Drive, IStorage
    {
        /// <summary>
        /// The card folder whose listings are counted.
        /// </summary>
        public readonly string Card;
        /// <summary>
        /// Changed with Interlocked, since listings may run on several threads.
        /// </summary>
        public int CardListings;

        public ListCountingDrive(string card) : base(card) => Card = card;

        bool IFileSystem.GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories, string searchPattern)
        {
            // A trailing separator is trimmed, so ".../CARD_1/" and ".../CARD_1" both count. The
            // compare is exact, so any other spelling of the path is not counted.
            if (Path.TrimEndingDirectorySeparator(directory) == Card)
            {
                Interlocked.Increment(ref CardListings);
            }
            // The listing itself is the drive's own; only the count is added.
            return GetItemsFromDirectory(directory, out files, out directories, out invalidFiles, out invalidDirectories, out errorMessage, sortDirectories, searchPattern);
        }
    }

    /// <summary>
    /// A local disk whose first look for an existing copy waits at a gate the test opens.
    /// </summary>
    private sealed class IndexGatedDrive : Drive, IStorage
    {
        /// <summary>
        /// Set when the first FileExists call arrives, for the test to wait on.
        /// </summary>
        public readonly ManualResetEventSlim Indexing = new ManualResetEventSlim();
        /// <summary>
        /// Set by the test to let held calls continue; once set it stays set.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();

        public IndexGatedDrive(string path) : base(path) { }

        bool IFileSystem.FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName, bool skipModificationDateCheck)
        {
            // Every call sets Indexing, but only the first one matters, since the event stays set.
            Indexing.Set();
            // Blocks with no timeout until the test sets Gate.
            Gate.Wait();
            return FileExists(fileInformation, renameWithoutOriginalFileName, ref fileName, skipModificationDateCheck);
        }
    }

    /// <summary>
    /// A local disk whose writes wait at a gate the test opens, so a transfer can be caught
    /// while it runs.
    /// </summary>
    private sealed class GatedDrive : Drive, IStreamProvider
    {
        /// <summary>
        /// Set when a write reaches the gate, for the test to wait on.
        /// </summary>
        public readonly ManualResetEventSlim Writing = new ManualResetEventSlim();
        /// <summary>
        /// Held closed until the test calls Set; after that every write passes.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();

        public GatedDrive(string path) : base(path) { }

        /// <summary>
        /// Output streams asked for through IStreamProvider are wrapped, so each write first stops
        /// at the gate.
        /// </summary>
        Stream IStreamProvider.GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken)
            => new GatedStream(GetOutputStream(fileName, fileInformation, bufferSize, useCache, randomAccess, cancellationToken), this);

        /// <summary>
        /// Other streams, such as those read back, go to the drive untouched.
        /// </summary>
        Stream IStreamProvider.GetStream(string fileName, FileMode fileMode, FileAccess fileAccess) => GetStream(fileName, fileMode, fileAccess);

        private sealed class GatedStream(Stream inner, GatedDrive drive) : WrappingStream(inner)
        {
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Signals the test before blocking, so a test that waits on Writing knows a write
                // is held.
                drive.Writing.Set();
                // Waits with no timeout; a test that never sets Gate leaves the copy blocked here.
                drive.Gate.Wait();
                // After the gate is opened, the bytes are written unchanged.
                base.Write(buffer, offset, count);
            }
        }
    }
}
