/*
 * Runs the engine end to end: a card folder is dropped as the source and folders as destinations,
 * the transfer is started, and the tests poll the engine's Transfers list until the job ends. Then
 * they change the copy on disk and run a verification, a move or an MHL verification, and check
 * the counts, the files and the log text. WaitFor does all the polling. Corrupt changes content
 * without changing the date, VerifyMhl finds the new MHL job and its log, and Section cuts one
 * part out of that log. Settings a test changes are put back in finally blocks, so the next test
 * in the collection starts from the same values.
 */
using BusinessLogic.Engine;
using EventLogging.Interfaces;
using ExecutionLogging;
using ExecutionLogic.Job;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The jobs beside the plain copy: a finished transfer verified again and repaired, a move, and
/// the verification of MHL files. They run on the one engine, one after the other with the engine
/// tests; each empties the engine's lists before and after. Sources stay far below the transfer
/// limit of the unlicensed mode.
/// </summary>
[Collection("Engine")]
public class VerificationTests : EngineTestBase
{
    public VerificationTests() : base("verify")
    {
    }

    /// <summary>
    /// Polls value every 50 ms until done accepts it or 60 seconds pass, and returns the last value
    /// read. The first read happens before the loop, so a value that is already done comes back at
    /// once, without sleeping.
    /// </summary>
    private static T WaitFor<T>(Func<T> value, Func<T, bool> done)
    {
        var deadline = DateTime.Now.AddSeconds(60);
        var current = value();
        while (!done(current) && DateTime.Now < deadline)
        {
            Thread.Sleep(50);
            current = value();
        }

        // A timeout fails the test here, so a caller never goes on with a value that is not done.
        Assert.True(done(current));
        return current;
    }

    /// <summary>
    /// Finds its transfer by the dropped source's Identifier. SingleOrDefault gives null until the
    /// engine lists the job, and it throws if two transfers share that source.
    /// </summary>
    private ITransfer CopyToOneDestination(string card, string destination)
    {
        // The first node returned for the dropped path; its Identifier is what ties the later
        // transfer back to this card.
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { destination });
        _engine.Transfer();
        // The null-conditional covers the polls made before the job appears in the list.
        var transfer = WaitFor(() => _engine.Transfers.OfType<ITransfer>().SingleOrDefault(job => job.SourceNode.Identifier == source.Identifier), job => job?.EndTime != null);
        Assert.Equal(JobStatus.Completed, transfer.Status);
        return transfer;
    }

    /// <summary>
    /// A destination file altered on disk after the copy (its date left as it was, as a failing
    /// disk leaves it): the copy's bytes flipped in place.
    /// </summary>
    private static void Corrupt(string path)
    {
        // The old write time is put back afterwards, so a check of size and date can not see the
        // change; only hashing the content again finds it.
        var lastWrite = File.GetLastWriteTimeUtc(path);
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
        {
            // The file must be longer than 1000 bytes, so that the read and the write land on a
            // real byte.
            stream.Position = 1000;
            var value = stream.ReadByte();
            stream.Position = 1000;
            // XOR with 0xFF inverts all eight bits, so the byte always changes; for example 0x3C
            // becomes 0xC3.
            stream.WriteByte((byte)(value ^ 0xFF));
        }
        // Set after the stream is closed, because writing and closing the file update its write
        // time.
        File.SetLastWriteTimeUtc(path, lastWrite);
    }

    [Fact]
    public void FinishedTransferIsVerifiedAgainAndAFileChangedSinceIsRepairedFromTheSource()
    {
        var card = Card("CARD_V");
        var transfer = CopyToOneDestination(card, Folder("dst"));
        var clip = Path.Combine(transfer.FinalDestinationRoot, "A001.mov");

        var verification = (VerificationJob)_engine.VerifyTransfer(transfer);
        WaitFor(() => verification.Status, status => status == JobStatus.Completed);
        var information = verification.VerificationAndRepairInformation;
        // Two files, A001.mov and sub/A002.wav, both unchanged since the copy.
        Assert.Equal(2, information.NumberOfVerifiedFiles);
        Assert.Equal(0, information.NumberOfFailedVerifications);
        Assert.Equal(2, information.NumberOfFiles);

        Corrupt(clip);
        // The information object is taken at once and polled until FinalState is set, so the test
        // relies on the job filling in that same object.
        information = ((VerificationJob)_engine.VerifyTransfer(transfer)).VerificationAndRepairInformation;
        WaitFor(() => information, info => info.FinalState != null);

        Assert.Equal(1, information.NumberOfFailedVerifications);
        // The first item of the one failure entry holds the failed file's extension.
        Assert.Equal(".mov", Assert.Single(information.FailedVerificationDescription).Item1);
        Assert.Equal(1, information.NumberOfRepairedFiles);
        // The repair put the card's bytes back over the corrupted copy.
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, "A001.mov")), File.ReadAllBytes(clip));
    }

    [Fact]
    public void VerificationCanceledAsItStartsEndsCanceled()
    {
        var transfer = CopyToOneDestination(Card("CARD_X"), Folder("dst"));

        var verification = (VerificationJob)_engine.VerifyTransfer(transfer);
        // Cancelled right after VerifyTransfer returns, possibly before the job has done any work.
        verification.Cancel();

        WaitFor(() => verification.Status, status => status == JobStatus.CANCELED);
        // FinalState holds the status name as text, not the enum.
        Assert.Equal(JobStatus.CANCELED.ToString(), verification.VerificationAndRepairInformation.FinalState);
    }

    [Fact]
    public void VerificationChecksWithTheChecksumOfTheTransferAfterTheHashingSettingChanged()
    {
        ITransfer transfer;
        // MD5 is in force only while the copy runs. The verification then runs with the setting
        // deleted, so it passes only if it hashes with the type recorded for the transfer.
        SettingProvider.Instance.SetValue("HashingHashType", HashTypeEnum.MD5);
        try
        {
            transfer = CopyToOneDestination(Card("CARD_C"), Folder("dst"));
        }
        finally
        {
            // Deleted rather than set back, so the setting falls back to its default.
            SettingProvider.Instance.DeleteValue("HashingHashType");
        }

        var information = ((VerificationJob)_engine.VerifyTransfer(transfer)).VerificationAndRepairInformation;
        WaitFor(() => information, info => info.FinalState != null);
        Assert.Equal(2, information.NumberOfVerifiedFiles);
        Assert.Equal(0, information.NumberOfFailedVerifications);
    }

    [Fact]
    public void RepairTakesAnotherDestinationWhenTheSourceIsGoneAndFailsWhenNoCopyIsLeft()
    {
        var card = Card("CARD_R");
        // The clip's bytes are kept before the card copy is deleted, so the repaired file can be
        // compared with them later.
        var clip = File.ReadAllBytes(Path.Combine(card, "A001.mov"));
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst1") });
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst2") });
        _engine.Transfer();
        // One transfer per destination, so the wait needs two jobs from this source, both with an
        // EndTime.
        var transfers = WaitFor(() => _engine.Transfers.OfType<ITransfer>().Where(job => job.SourceNode.Identifier == source.Identifier).ToList(), jobs => jobs.Count == 2 && jobs.All(job => job.EndTime != null));
        var first = transfers.Single(transfer => transfer.DestinationNode.Path.EndsWith("dst1"));
        var second = transfers.Single(transfer => transfer.DestinationNode.Path.EndsWith("dst2"));
        var broken = Path.Combine(first.FinalDestinationRoot, "A001.mov");

        // The card is gone: the copy on the other destination takes its place.
        File.Delete(Path.Combine(card, "A001.mov"));
        // Only the copy in dst1 is corrupted; dst2 stays whole and becomes the repair's only
        // source.
        Corrupt(broken);
        var information = ((VerificationJob)_engine.VerifyTransfer(first)).VerificationAndRepairInformation;
        WaitFor(() => information, info => info.FinalState != null);
        Assert.Equal(1, information.NumberOfRepairedFiles);
        Assert.Equal(clip, File.ReadAllBytes(broken));

        // With that copy gone as well, the file can not be repaired.
        File.Delete(Path.Combine(second.FinalDestinationRoot, "A001.mov"));
        // Corrupted again, because the first half of the test repaired it.
        Corrupt(broken);
        information = ((VerificationJob)_engine.VerifyTransfer(first)).VerificationAndRepairInformation;
        WaitFor(() => information, info => info.FinalState != null);
        Assert.Equal(0, information.NumberOfRepairedFiles);
        Assert.Equal(1, information.NumberOfNotRepairedFiles);
    }

    [Fact]
    public void RepairThatCanNotWriteTheDestinationLeavesTheFileNotRepaired()
    {
        var card = Card("CARD_W");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        var destination = Folder("dst");
        // The destination node is built from this drive, so the engine writes the destination
        // through its IStreamProvider.
        var drive = new WriteFailingDrive(destination);
        _engine.HandleDroppedNode(_engine.Destinations, new Node(drive, new[] { destination }), null);
        _engine.Transfer();
        var transfer = WaitFor(() => _engine.Transfers.OfType<ITransfer>().SingleOrDefault(job => job.SourceNode.Identifier == source.Identifier), job => job?.EndTime != null);
        Assert.Equal(JobStatus.Completed, transfer.Status);

        Corrupt(Path.Combine(transfer.FinalDestinationRoot, "A001.mov"));
        // Switched on only after the transfer is done, so the copy succeeds and only the repair's
        // write fails.
        drive.Failing = true;
        var information = ((VerificationJob)_engine.VerifyTransfer(transfer)).VerificationAndRepairInformation;
        WaitFor(() => information, info => info.FinalState != null);

        Assert.Equal(1, information.NumberOfFailedVerifications);
        Assert.Equal(0, information.NumberOfRepairedFiles);
        Assert.Equal(1, information.NumberOfNotRepairedFiles);
    }

    /// <summary>
    /// A local disk that, once failing, takes a file's data but fails when the file is closed, as
    /// a disk that can not flush its cache.
    /// </summary>
    private sealed class WriteFailingDrive : Drive, IStreamProvider
    {
        /// <summary>
        /// Set by the test thread and read whenever the engine opens an output stream, which may
        /// happen on another thread.
        /// </summary>
        public volatile bool Failing;

        public WriteFailingDrive(string path) : base(path) { }

        /// <summary>
        /// The explicit implementation is what the engine reaches through IStreamProvider. It opens
        /// the stream with the drive's own GetOutputStream and wraps it only while Failing is set.
        /// </summary>
        Stream IStreamProvider.GetOutputStream(string fileName, FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo.IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken)
        {
            var stream = GetOutputStream(fileName, fileInformation, bufferSize, useCache, randomAccess, cancellationToken);
            return Failing ? new FailingOnCloseStream(stream) : stream;
        }

        /// <summary>
        /// Other opens pass through unchanged, so reading the corrupted file still works.
        /// </summary>
        Stream IStreamProvider.GetStream(string fileName, FileMode fileMode, FileAccess fileAccess) => GetStream(fileName, fileMode, fileAccess);

        /// <summary>
        /// Writes go through WrappingStream to the inner stream; only closing fails.
        /// </summary>
        private sealed class FailingOnCloseStream(Stream inner) : WrappingStream(inner)
        {
            /// <summary>
            /// Keeps a second Dispose from closing the stream and throwing again.
            /// </summary>
            private bool _closed;
            protected override void Dispose(bool disposing)
            {
                if (disposing && !_closed)
                {
                    _closed = true;
                    // The inner stream is closed before the throw, so the file handle is released
                    // even though the close reports an error.
                    inner.Dispose();
                    throw new IOException("The device is not ready.");
                }
            }
        }
    }

    [Fact]
    public void MoveOnTheSameDriveTakesTheFilesFromTheSource()
    {
        var card = Card("CARD_M");
        var clip = File.ReadAllBytes(Path.Combine(card, "A001.mov"));
        var destination = Folder("dst");

        // The current value is read so it can be put back exactly as it was.
        var moveEnabled = SettingProvider.Instance.GetValue<bool>("MoveEnabled");
        SettingProvider.Instance.SetValue("MoveEnabled", true);
        ITransfer transfer;
        try
        {
            transfer = CopyToOneDestination(card, destination);
        }
        finally
        {
            // In finally, so MoveEnabled is back to its old value even if the copy fails its
            // assertions.
            SettingProvider.Instance.SetValue("MoveEnabled", moveEnabled);
        }

        Assert.Equal(TransferType.MOVE, transfer.TransferType);
        // The files land under a folder named after the card inside the destination.
        Assert.Equal(clip, File.ReadAllBytes(Path.Combine(destination, "CARD_M", "A001.mov")));
        Assert.True(File.Exists(Path.Combine(destination, "CARD_M", "sub", "A002.wav")));
        // Only files are checked; folders left behind in the card do not fail the test.
        Assert.Empty(Directory.GetFiles(card, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void MoveToTwoDestinationsIsACopyThatKeepsTheSource()
    {
        var card = Card("CARD_N");
        var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst1") });
        _engine.HandleDroppedNode(_engine.Destinations, null, new[] { Folder("dst2") });

        var moveEnabled = SettingProvider.Instance.GetValue<bool>("MoveEnabled");
        SettingProvider.Instance.SetValue("MoveEnabled", true);
        try
        {
            _engine.Transfer();
        }
        finally
        {
            // The setting is back to its old value before the jobs finish, so it is on only while
            // Transfer() is called.
            SettingProvider.Instance.SetValue("MoveEnabled", moveEnabled);
        }
        var transfers = WaitFor(() => _engine.Transfers.OfType<ITransfer>().Where(job => job.SourceNode.Identifier == source.Identifier).ToList(), jobs => jobs.Count == 2 && jobs.All(job => job.EndTime != null));

        Assert.All(transfers, transfer =>
        {
            Assert.Equal(JobStatus.Completed, transfer.Status);
            // With two destinations, neither job is a move, and the card keeps its files.
            Assert.NotEqual(TransferType.MOVE, transfer.TransferType);
            Assert.True(File.Exists(Path.Combine(transfer.FinalDestinationRoot, "A001.mov")));
        });
        Assert.True(File.Exists(Path.Combine(card, "A001.mov")));
    }

    [Fact]
    public void AscMhlVerificationReportsAFileRenamedSinceAsMovedAndANewFileAsAdded()
    {
        var copy = CopyToOneDestination(Card("CARD_A"), Folder("dst")).FinalDestinationRoot;
        // The renamed file keeps its content, so a hash match under a new name is what makes it a
        // move.
        File.Move(Path.Combine(copy, "sub", "A002.wav"), Path.Combine(copy, "sub", "A002_renamed.wav"));
        WriteFile(Path.Combine(copy, "A003.mov"), 2048, 3);

        // FindMhlFiles is asynchronous; Result blocks until it returns the legacy and ASC lists.
        var (legacyMhlFiles, ascMhlFiles) = _engine.FindMhlFiles(new[] { copy }).Result;
        var log = VerifyMhl(legacyMhlFiles, ascMhlFiles, _engine.Sources.Single());

        // A renamed or added file gives a warning, not a failure.
        Assert.Equal(JobStatus.Warning, log.Job.Status);
        Assert.Contains("A002_renamed.wav", Section(log.Text, "Renamed/Moved files"));
        // The renamed file is not also counted as missing.
        Assert.Contains("Missing Files: 0", log.Text);
        Assert.Contains("A003.mov", Section(log.Text, "Added files"));
        Assert.Contains("A001.mov", Section(log.Text, "Verification successful"));
    }

    [Fact]
    public void MhlOfATransferIsVerifiedAndAFileChangedOrDeletedSinceIsReported()
    {
        var card = Card("CARD_H");
        var transfer = CopyToOneDestination(card, Folder("dst"));
        var copy = transfer.FinalDestinationRoot;

        var (legacyMhlFiles, ascMhlFiles) = _engine.FindMhlFiles(new[] { copy }).Result;
        // The transfer writes only an ASC MHL, one manifest and no legacy hashlist.
        Assert.Empty(legacyMhlFiles);
        var ascMhlFile = Assert.Single(ascMhlFiles);

        var node = _engine.Sources.Single();
        var log = VerifyMhl(legacyMhlFiles, ascMhlFiles, node);
        Assert.Equal(JobStatus.FINISHED, log.Job.Status);
        Assert.Contains("A001.mov", Section(log.Text, "Verification successful"));
        Assert.Contains("A002.wav", Section(log.Text, "Verification successful"));

        Corrupt(Path.Combine(copy, "A001.mov"));
        File.Delete(Path.Combine(copy, "sub", "A002.wav"));
        // The same file lists are used again; only the copied media has changed.
        log = VerifyMhl(legacyMhlFiles, ascMhlFiles, node);
        Assert.Equal(JobStatus.Warning, log.Job.Status);
        Assert.Contains("A001.mov", Section(log.Text, "Verification failed"));
        Assert.Contains("A002.wav", Section(log.Text, "Missing files"));
    }

    [Fact]
    public void LegacyMhlIsVerifiedEachFileWithTheHashTypeOfItsEntry()
    {
        var card = Card("CARD_L");
        var clip = File.ReadAllBytes(Path.Combine(card, "A001.mov"));
        var sound = File.ReadAllBytes(Path.Combine(card, "sub", "A002.wav"));
        // Three entries of a hand-made legacy MHL: one hashed with xxHash64, one with MD5, and one
        // for A003.mov, a file that does not exist. The hex is lower-cased because
        // Convert.ToHexString gives upper case.
        LegacyMhl(Path.Combine(card, "CARD_L_2026-01-02_130501.mhl"),
            Entry("A001.mov", clip.Length, $"<xxhash64be>{Convert.ToHexString(System.IO.Hashing.XxHash64.Hash(clip)).ToLowerInvariant()}</xxhash64be>"),
            Entry("sub/A002.wav", sound.Length, $"<md5>{Convert.ToHexString(System.Security.Cryptography.MD5.HashData(sound)).ToLowerInvariant()}</md5>"),
            Entry("A003.mov", 10, "<md5>00112233445566778899aabbccddeeff</md5>"));

        var (legacyMhlFiles, ascMhlFiles) = _engine.FindMhlFiles(new[] { card }).Result;
        Assert.Single(legacyMhlFiles);
        Assert.Empty(ascMhlFiles);

        // The node is built straight from a drive on the card path, not dropped into the engine's
        // Sources.
        var log = VerifyMhl(legacyMhlFiles, ascMhlFiles, new Node(new Drive(card), new[] { card }));
        Assert.Equal(JobStatus.Warning, log.Job.Status);
        Assert.Contains("A001.mov", Section(log.Text, "Verification successful"));
        Assert.Contains("A002.wav", Section(log.Text, "Verification successful"));
        Assert.Contains("A003.mov", Section(log.Text, "Missing files"));
    }

    /// <summary>
    /// A legacy MHL (hashlist 1.1) as another tool writes it.
    /// </summary>
    private static void LegacyMhl(string path, params string[] entries)
    {
        // The entries go between the creator info and the closing tag. Each entry brings its own
        // indentation and newline.
        File.WriteAllText(path,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<hashlist version=\"1.1\">\n" +
            "  <creatorinfo><name>Tester</name><username>tester</username><hostname>testhost</hostname><tool>Other tool 1.0</tool>" +
            "<startdate>2026-01-02T13:05:01Z</startdate><finishdate>2026-01-02T13:06:01Z</finishdate></creatorinfo>\n" +
            string.Concat(entries) +
            "</hashlist>\n");
    }

    /// <summary>
    /// hash is a whole element, so its tag name picks the hash type for that entry. The dates are
    /// fixed text.
    /// </summary>
    private static string Entry(string file, long size, string hash) =>
        $"  <hash><file>{file}</file><size>{size}</size><lastmodificationdate>2026-01-02T13:00:00Z</lastmodificationdate>{hash}<hashdate>2026-01-02T13:05:30Z</hashdate></hash>\n";

    [Fact]
    public void MhlOverOneGigabyteIsNotVerifiedUnlicensed()
    {
        var card = Card("CARD_G");
        var mhl = Path.Combine(card, "CARD_G.mhl");
        // 2L * 1024 * 1024 * 1024 is 2,147,483,648 bytes, above one gigabyte. The long literal
        // keeps the product from overflowing int. Only the size written in the MHL counts here; no
        // such file exists.
        LegacyMhl(mhl, Entry("A001.mov", 2L * 1024 * 1024 * 1024, "<md5>00112233445566778899aabbccddeeff</md5>"));
        var alerts = new List<string>();
        // Collects the title of every alert the engine raises while the handler is attached.
        IBusinessLogic.Engine.UserAlertEventHandler onAlert = (sender, title, description, buttons, optOut) => alerts.Add(title);
        _engine.UserAlertEvent += onAlert;
        try
        {
            // As the automation asks for it.
            var details = MhlVerificationJob.GetMhlDetails(mhl);
            // The details report no trial, yet the unlicensed size limit still cancels the job
            // below.
            Assert.False(details.isMhlTrial);
            _engine.MhlVerification((details.nextFileToProcess, details.sourceFolderToProcess, details.isAsc));

            // The job is found by its MHL path and must end CANCELED.
            var job = WaitFor(() => _engine.Transfers.OfType<IMhlVerificationJob>().SingleOrDefault(candidate => candidate.MhlFilePath == mhl), candidate => candidate?.Status == JobStatus.CANCELED);
            WaitFor(() => alerts, titles => titles.Contains(Localization.Localized.LegacyMhlVerificationLimitedAlertTitle));
            Assert.False(job.MhlVerificationLogAvailable);
        }
        finally
        {
            // Unsubscribed in finally, so the handler does not stay attached for later tests.
            _engine.UserAlertEvent -= onAlert;
        }
    }

    [Fact]
    public void AscMhlChangedSinceItWasWrittenCancelsTheVerification()
    {
        var copy = CopyToOneDestination(Card("CARD_T"), Folder("dst")).FinalDestinationRoot;
        // The ASC manifest is in the ascmhl folder of the copy; Single expects exactly one.
        var manifest = Directory.GetFiles(Path.Combine(copy, "ascmhl"), "*.mhl").Single();
        // Appending a comment changes the manifest's bytes, so they no longer match the hash
        // recorded when it was written.
        File.AppendAllText(manifest, "<!-- changed -->");

        var (legacyMhlFiles, ascMhlFiles) = _engine.FindMhlFiles(new[] { copy }).Result;
        _engine.MhlVerification(legacyMhlFiles, ascMhlFiles, _engine.Sources.Single());

        // The job is found by its source's CommonPath, which must equal the copy's root.
        var job = WaitFor(() => _engine.Transfers.OfType<IMhlVerificationJob>().SingleOrDefault(candidate => candidate.SourceNode.CommonPath == copy), candidate => candidate?.Status == JobStatus.CANCELED);
        Assert.Equal(Localization.Localized.MhlVerificationCanceledReasonMHLHashMismatch, job.GetErrorDescription());
        Assert.False(job.MhlVerificationLogAvailable);
    }

    /// <summary>
    /// Takes a snapshot of the MHL jobs that already exist and uses Except to find the one this
    /// call adds. It then waits until that job reports its log as available.
    /// </summary>
    private (IMhlVerificationJob Job, string Text) VerifyMhl(List<string> legacyMhlFiles, List<string> ascMhlFiles, Node node)
    {
        var existing = _engine.Transfers.OfType<IMhlVerificationJob>().ToList();
        _engine.MhlVerification(legacyMhlFiles, ascMhlFiles, node);
        var job = WaitFor(() => _engine.Transfers.OfType<IMhlVerificationJob>().Except(existing).SingleOrDefault(), candidate => candidate?.MhlVerificationLogAvailable == true);
        // Reads every log in the day folder, oldest write first, and takes the last one that
        // mentions the job's MHL path. Last throws if no log mentions it.
        var text = new DirectoryInfo(MhlVerificationExecutionLog.MhlVerificationLogDayFolder).GetFiles()
            .OrderBy(file => file.LastWriteTimeUtc)
            .Select(file => File.ReadAllText(file.FullName))
            .Last(content => content.Contains(job.MhlFilePath));
        return (job, text);
    }

    /// <summary>
    /// The lines of a section of the log, up to the next section.
    /// </summary>
    private static string Section(string log, string title)
    {
        var start = log.IndexOf($"-- {title} --");
        Assert.True(start >= 0, $"no section '{title}' in:\n{log}");
        // The header is title.Length + 6 characters long: three for "-- " and three for " --". The
        // search for the next "-- " starts after it; for "Added files" (11 characters) that is 17
        // characters past start.
        var end = log.IndexOf("-- ", start + title.Length + 6);
        // With no later header, the section runs to the end of the log.
        return end < 0 ? log.Substring(start) : log.Substring(start, end - start);
    }
}
