/*
 * Drives ExecutionLog and MhlVerificationExecutionLog through their per-file logging calls on
 * small card and copy folders built under a temporary root. It then reads back the reports their
 * Finish methods write. Finish returns a dictionary from report kind to file path, with null for a
 * report that was not written, and some of those paths lie in day folders outside the root. Those
 * paths are collected in _writtenLogs so Dispose can delete them together with the root. Other
 * tests check how ProcessReport's status changes as outcomes are logged, and the static checksum
 * masking.
 */
using System.Xml.Linq;
using ExecutionLogging;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Newtonsoft.Json.Linq;
using OffShootSettings;
using Resources.Types;
using Xunit;

namespace OffShoot.Tests
{
    /// <summary>
    /// The reports of ExecutionLogging: what ExecutionLog.Finish writes for a transfer, and what
    /// MhlVerificationExecutionLog writes for an MHL verification.
    /// </summary>
    public class ExecutionLoggingTests : IDisposable
    {
        /// <summary>
        /// Two distinct 16-character hex values; giving a file HashA on one side and HashB on the
        /// other is how the tests make a verification mismatch.
        /// </summary>
        private const string HashA = "0123456789abcdef";
        private const string HashB = "fedcba9876543210";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root, removed in
        /// Dispose.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "offshoot-logs-" + Guid.NewGuid());
        /// <summary>
        /// Paths returned by Finish, including those in day folders outside _root, which deleting
        /// the root alone would leave behind.
        /// </summary>
        private readonly List<string> _writtenLogs = new List<string>();

        public void Dispose()
        {
            foreach (var log in _writtenLogs.Where(File.Exists))
            {
                File.Delete(log);
            }
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        #region Helpers

        /// <summary>
        /// A card folder with two clips, and the destination folder they are copied into.
        /// </summary>
        private (string source, string destinationRoot) CardAndCopy()
        {
            // Source and copy get the same relative layout and content, Clips/a.mov and
            // Clips/b.mov of six bytes each, matching the size 6 passed to the logging calls.
            var source = Path.Combine(_root, "CARD_A");
            // The copy root DEST/CARD_A sits below the destination node's folder DEST; the reports
            // give file paths relative to this copy root.
            var destinationRoot = Path.Combine(_root, "DEST", "CARD_A");
            foreach (var folder in new[] { source, destinationRoot })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Clips"));
                File.WriteAllText(Path.Combine(folder, "Clips", "a.mov"), "clip a");
                File.WriteAllText(Path.Combine(folder, "Clips", "b.mov"), "clip b");
            }
            return (source, destinationRoot);
        }

        /// <summary>
        /// Source and destination nodes as the engine makes them from the dropped folders.
        /// </summary>
        private (SourceNode, DestinationNode) Nodes(string source, MHLType mhlType, bool destinationLogAndMhl = true)
        {
            // An XXH64 copy workflow; across tests only DestinationLogAndMhlEnabled and MHLType
            // change.
            var workFlow = new WorkFlowCopy
            {
                Name = "Logs test",
                HashType = HashTypeEnum.XXH64,
                CheckpointEnabled = true,
                CheckpointMode = CheckpointMode.ARCHIVE,
                DestinationLogAndMhlEnabled = destinationLogAndMhl,
                MHLType = mhlType
            };
            // Only the source node carries the workflow; both nodes are built on their folders
            // with the names shown.
            var sourceNode = new Node(new Drive(source, false, false), new[] { source }, "CARD_A") { WorkFlow = workFlow };
            var destination = Path.Combine(_root, "DEST");
            var destinationNode = new Node(new Drive(destination, false, false), new[] { destination }, "DEST");
            return (new SourceNode(sourceNode), new DestinationNode(destinationNode, 0));
        }

        /// <summary>
        /// One value fills the copy-read, copy-write and verification-source slots, and the second
        /// slot, the checkpoint hash, stays null. Only the verification-destination hash varies,
        /// and the failure cases pass null for it.
        /// </summary>
        private static HashValues Hashes(string copyRead, string verificationDestination) =>
            new HashValues(HashTypeEnum.XXH64, null, copyRead, copyRead, copyRead, verificationDestination);

        /// <summary>
        /// Finish gets the copy root, an empty set and null; null values in its result mark reports
        /// not written, so only real paths are queued for cleanup.
        /// </summary>
        private Dictionary<string, string> Finish(ExecutionLog log, string destinationRoot, JobStatus status)
        {
            var logs = log.Finish(destinationRoot, new HashSet<string>(), null, status);
            _writtenLogs.AddRange(logs.Values.Where(path => path != null));
            return logs;
        }

        /// <summary>
        /// Writes a value through the registry stand-in, for the values the app itself never writes
        /// (the Scratch watch folder, the ARRIRAW association).
        /// </summary>
        private static void SetRegistryValue(string keyName, string valueName, string value)
        {
            // Assembly.GetType only finds types defined in that assembly, so these are the
            // settings assembly's own Registry and RegistryValueKind types, which the test cannot
            // name directly.
            var assembly = typeof(SettingProvider).Assembly;
            var registry = assembly.GetType("Microsoft.Win32.Registry");
            var stringKind = Enum.ToObject(assembly.GetType("Microsoft.Win32.RegistryValueKind"), 1);
            // SetValue is static, so the invocation target is null.
            registry.GetMethod("SetValue").Invoke(null, new object[] { keyName, valueName, value, stringKind });
        }

        #endregion

        /// <summary>
        /// Runs once per MHL type; everything except the MHL checks is the same for both.
        /// </summary>
        [Theory]
        [InlineData(MHLType.LEGACY_MHL)]
        [InlineData(MHLType.ASC_MHL)]
        public void FinishWritesTheLogsTheMhlAndTheScratchXmlOfATransfer(MHLType mhlType)
        {
            var (source, destinationRoot) = CardAndCopy();
            var scratch = Path.Combine(_root, "Scratch.exe");
            var watchFolder = Path.Combine(_root, "watch");
            File.WriteAllText(scratch, string.Empty);
            Directory.CreateDirectory(watchFolder);
            // These two registry values give a file association that points at the empty
            // executable, and a watch folder. Together with the enabling setting they make Finish
            // also write an XML into that folder.
            SetRegistryValue(@"HKEY_CLASSES_ROOT\ARRIRAW\shell\open\command", null, $"\"{scratch}\" \"%1\"");
            SetRegistryValue(@"HKEY_CURRENT_USER\Software\Hedge\Scratch", "WatchFolder", watchFolder);

            var (sourceNode, destinationNode) = Nodes(source, mhlType);
            ExecutionLog log;
            // The setting is on only while the constructor runs, yet Finish still writes the
            // watch-folder XML, so the constructor is where the setting is read.
            SettingProvider.Instance.SetValue("ScratchEnabled", true);
            try
            {
                log = new ExecutionLog(sourceNode, destinationNode, false, Guid.NewGuid(), Guid.Empty);
            }
            finally
            {
                SettingProvider.Instance.SetValue("ScratchEnabled", false);
            }

            var now = DateTime.UtcNow;
            // Commence comes before the file calls here; a.mov copies and verifies, b.mov fails
            // with no verification hash, and c.mov is reported missing from the source.
            log.Commence();
            log.LogFileExecutionSuccess(Path.Combine(source, "Clips", "a.mov"), false, now, now, Path.Combine(destinationRoot, "Clips", "a.mov"), 6, Hashes(HashA, HashA));
            log.LogFileTransferFailure(Path.Combine(source, "Clips", "b.mov"), false, now, now, Path.Combine(destinationRoot, "Clips", "b.mov"), 6, Hashes(HashB, null), CopyFileFailureReason.IOERROR, "read error on b.mov");
            log.LogMissingFile(Path.Combine(source, "Clips", "c.mov"));
            // Job status FAILED; the report status is FAILED as well, since a transfer failure was
            // logged.
            var logs = Finish(log, destinationRoot, JobStatus.FAILED);

            // Not licensed, and not in trial: the logs say so, and the checksums are written as computed.
            Assert.False(SettingProvider.Instance.InTrial);
            // This mode is what puts the 1 GB banner into the transfer log below.
            Assert.True(SettingProvider.Instance.IsOneGBMode);
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.FAILED, log.ProcessReport.Status);

            var transferLog = File.ReadAllText(logs["TransferLog"]);
            // The returned path is in the day folder, and a file of the same name is also written
            // to DEST/Transfer Logs next to the copy.
            Assert.StartsWith(ExecutionLog.TransferLogDayFolder, logs["TransferLog"]);
            Assert.Contains("CREATED WITH 1 GB MODE", transferLog);
            Assert.Contains("Status: Failed", transferLog);
            Assert.Contains("Reason: read error on b.mov", transferLog);
            // The text log uses relative paths with the platform separator, while both MHL formats
            // use forward slashes.
            Assert.Contains($"Path: Clips{Path.DirectorySeparatorChar}a.mov", transferLog);
            Assert.Contains($"Hash: {HashA}", transferLog);
            Assert.True(File.Exists(Path.Combine(_root, "DEST", "Transfer Logs", Path.GetFileName(logs["TransferLog"]))));

            var json = JObject.Parse(File.ReadAllText(logs["JsonLog"]));
            Assert.Equal("failed", (string)json["result"]);
            // files[0] is a.mov and files[1] is b.mov, the order they were logged; the missing
            // c.mov is checked in the warning log instead.
            Assert.Equal(HashA, (string)json["files"][0]["checksums"]["XXH64BE"]);
            Assert.Equal("verified", (string)json["files"][0]["result"]);
            Assert.Equal("failed", (string)json["files"][1]["result"]);

            Assert.Contains(Path.Combine(source, "Clips", "c.mov"), File.ReadAllText(logs["WarningLog"]));

            if (mhlType == MHLType.LEGACY_MHL)
            {
                // The legacy MHL sits in the copy root and holds one hash entry, for a.mov; b.mov,
                // which got no verification hash, has none.
                var mhl = XDocument.Load(logs["MhlLog"]);
                Assert.Equal(destinationRoot, Path.GetDirectoryName(logs["MhlLog"]));
                var hash = Assert.Single(mhl.Root.Elements("hash"));
                Assert.Equal("Clips/a.mov", (string)hash.Element("file"));
                Assert.Equal(HashA, (string)hash.Element("xxhash64be"));
            }
            else
            {
                // ASC MHL gives no single MhlLog path; the chain file and one .mhl manifest go
                // into an ascmhl folder in the copy root.
                Assert.Null(logs["MhlLog"]);
                Assert.True(File.Exists(Path.Combine(destinationRoot, "ascmhl", "ascmhl_chain.xml")));
                var manifest = XDocument.Load(Directory.GetFiles(Path.Combine(destinationRoot, "ascmhl"), "*.mhl").Single());
                XNamespace asc = "urn:ASC:MHL:v2.0";
                // Again only a.mov, recorded with the action original.
                var hash = Assert.Single(manifest.Root.Element(asc + "hashes").Elements(asc + "hash"));
                Assert.Equal("Clips/a.mov", (string)hash.Element(asc + "path"));
                Assert.Equal(HashA, (string)hash.Element(asc + "xxh64"));
                Assert.Equal("original", (string)hash.Element(asc + "xxh64").Attribute("action"));
            }

            // One slot per verified file, with the absolute copy path and its checksum.
            var scratchXml = XDocument.Load(logs["Scratch"]);
            Assert.Equal(watchFolder, Path.GetDirectoryName(logs["Scratch"]));
            var slot = Assert.Single(scratchXml.Root.Elements("slot"));
            Assert.Equal(Path.Combine(destinationRoot, "Clips", "a.mov"), (string)slot.Element("path"));
            Assert.Equal(HashA, (string)slot.Element("checksum"));
        }

        [Fact]
        public void MhlVerificationLogListsTheVerifiedMissingAndFailedFiles()
        {
            var (_, folder) = CardAndCopy();
            var (sourceNode, _) = Nodes(folder, MHLType.ASC_MHL);
            var now = DateTime.UtcNow;

            // Arguments are the MHL type, the chain file path, the verified folder, its name and
            // the source node; the chain file is not created beforehand.
            var log = new MhlVerificationExecutionLog(MHLType.ASC_MHL, Path.Combine(folder, "ascmhl", "ascmhl_chain.xml"), folder, "CARD_A", sourceNode);
            log.Commence();
            // a.mov's two hashes match; b.mov pairs HashB with HashA and fails; c.mov has no first
            // hash and is logged as missing.
            log.LogFileVerified(Path.Combine(folder, "Clips", "a.mov"), HashTypeEnum.XXH64, HashA, now, now, HashA, 6);
            log.LogFileVerificationFailure(Path.Combine(folder, "Clips", "b.mov"), HashTypeEnum.XXH64, HashB, now, now, HashA, 6, VerificationFailureReason.VERIFICATIONFAILED, "hash mismatch");
            log.LogFileMissing(Path.Combine(folder, "Clips", "c.mov"), HashTypeEnum.XXH64, null, now, now, HashA, 6, VerificationFailureReason.FILENOTFOUND, "file not found");
            // COMPLETED_WITH_WARNINGS appears in the text as Completed with warnings.
            var logs = log.Finish(JobStatus.COMPLETED_WITH_WARNINGS);
            _writtenLogs.Add(logs["MhlVerificationLog"]);

            var text = File.ReadAllText(logs["MhlVerificationLog"]);
            Assert.StartsWith(MhlVerificationExecutionLog.MhlVerificationLogDayFolder, logs["MhlVerificationLog"]);
            Assert.Contains("Verification Successful: 1", text);
            Assert.Contains("Verification Failed: 1", text);
            Assert.Contains("Missing Files: 1", text);
            Assert.Contains("Status: Completed with warnings", text);
            // Missing files are listed relative to the folder, after the heading and one blank
            // line.
            Assert.Contains($"-- Missing files --{Environment.NewLine}{Environment.NewLine}Clips{Path.DirectorySeparatorChar}c.mov", text);

            // The ASC verification adds an in-place generation: verified and failed, no missing file.
            var manifest = XDocument.Load(logs["AscMhlVerificationLog"]);
            XNamespace asc = "urn:ASC:MHL:v2.0";
            // The manifest's process is in-place, and each path maps to its hash's action
            // attribute.
            Assert.Equal("in-place", (string)manifest.Root.Element(asc + "processinfo").Element(asc + "process"));
            var actions = manifest.Root.Element(asc + "hashes").Elements(asc + "hash")
                .ToDictionary(hash => (string)hash.Element(asc + "path"), hash => (string)hash.Element(asc + "xxh64").Attribute("action"));
            // ToDictionary throws on a repeated path, so this also shows each file appears once;
            // c.mov is absent, leaving two keys.
            Assert.Equal(new Dictionary<string, string> { ["Clips/a.mov"] = "verified", ["Clips/b.mov"] = "failed" }, actions);
        }
        [Fact]
        public void NoMhlAndNoDestinationLogWhenFilesAreMovedTheWorkflowTurnsThemOffOrNothingCopied()
        {
            var (source, destinationRoot) = CardAndCopy();
            var now = DateTime.UtcNow;
            var copied = Hashes(HashA, HashA);

            // Files moved: the workflow asks for destination logs and MHL, the move turns them off.
            var (sourceNode, destinationNode) = Nodes(source, MHLType.LEGACY_MHL);
            // The third argument true is the move; the workflow here still has destination logs
            // and legacy MHL enabled.
            var moved = new ExecutionLog(sourceNode, destinationNode, true, Guid.NewGuid(), Guid.Empty);
            moved.LogFileExecutionSuccess(Path.Combine(source, "Clips", "a.mov"), false, now, now, Path.Combine(destinationRoot, "Clips", "a.mov"), 6, copied);
            // Finish works without a Commence call and still writes a transfer log that counts the
            // file as moved.
            var movedLogs = Finish(moved, destinationRoot, JobStatus.SUCCEEDED);
            Assert.Null(movedLogs["MhlLog"]);
            Assert.Contains("Total Files Moved: 1", File.ReadAllText(movedLogs["TransferLog"]));

            // The workflow turns them off.
            (sourceNode, destinationNode) = Nodes(source, MHLType.ASC_MHL, destinationLogAndMhl: false);
            var off = new ExecutionLog(sourceNode, destinationNode, false, Guid.NewGuid(), Guid.Empty);
            off.LogFileExecutionSuccess(Path.Combine(source, "Clips", "a.mov"), false, now, now, Path.Combine(destinationRoot, "Clips", "a.mov"), 6, copied);
            Finish(off, destinationRoot, JobStatus.SUCCEEDED);

            // Checked after both cases, so the moved run also left no Transfer Logs folder under
            // DEST.
            Assert.False(Directory.Exists(Path.Combine(_root, "DEST", "Transfer Logs")));
            Assert.False(Directory.Exists(Path.Combine(destinationRoot, "ascmhl")));

            // Nothing copied: every file failed.
            (sourceNode, destinationNode) = Nodes(source, MHLType.LEGACY_MHL);
            var failed = new ExecutionLog(sourceNode, destinationNode, false, Guid.NewGuid(), Guid.Empty);
            failed.LogFileTransferFailure(Path.Combine(source, "Clips", "a.mov"), false, now, now, Path.Combine(destinationRoot, "Clips", "a.mov"), 6, Hashes(HashA, null), CopyFileFailureReason.IOERROR, "read error");
            // With the only file failed, no legacy MHL path is returned and no .mhl file lands in
            // the copy root.
            var failedLogs = Finish(failed, destinationRoot, JobStatus.FAILED);
            Assert.Null(failedLogs["MhlLog"]);
            Assert.Empty(Directory.GetFiles(destinationRoot, "*.mhl"));
        }

        [Fact]
        public void ReportStatusFollowsTheWorstOutcomeAndTheJobStatusAtFinish()
        {
            var (source, destinationRoot) = CardAndCopy();
            var now = DateTime.UtcNow;
            var file = Path.Combine(source, "Clips", "a.mov");
            var copy = Path.Combine(destinationRoot, "Clips", "a.mov");
            // Each case takes a fresh log with destination logs and MHL turned off in the
            // workflow.
            ExecutionLog NewLog()
            {
                var (sourceNode, destinationNode) = Nodes(source, MHLType.ASC_MHL, destinationLogAndMhl: false);
                return new ExecutionLog(sourceNode, destinationNode, false, Guid.NewGuid(), Guid.Empty);
            }

            // A warning downgrades a clean report; a failure overrides the warning; a later
            // warning leaves the failure.
            var log = NewLog();
            // Status is read from ProcessReport right after each call, before any Finish.
            log.LogFileTransferWarning(file, false, now, now, copy, 6, Hashes(HashA, HashA), CopyFileFailureReason.OTHER, "warning");
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.WARNINGS, log.ProcessReport.Status);
            log.LogFileVerificationFailure(file, false, now, now, copy, 6, Hashes(HashA, HashB), CopyFileFailureReason.VERIFICATIONFAILED, "hash mismatch");
            log.LogFileVerificationWarning(file, false, now, now, copy, 6, Hashes(HashA, HashA), CopyFileFailureReason.OTHER, "warning");
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.FAILED, log.ProcessReport.Status);

            // A limited job marks only a clean report; a stopped job marks any report.
            log = NewLog();
            Finish(log, destinationRoot, JobStatus.LIMITED);
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.SUCCESS_LIMITED, log.ProcessReport.Status);
            log = NewLog();
            // A single skipped file is enough to make the report not clean, so LIMITED at Finish
            // leaves WARNINGS.
            log.LogSkipped(file, false, CopyFileFailureReason.FILTERED, "skipped");
            Finish(log, destinationRoot, JobStatus.LIMITED);
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.WARNINGS, log.ProcessReport.Status);
            log = NewLog();
            // LogFailure takes no file; whatever status it sets, STOPPED at Finish replaces it.
            log.LogFailure();
            Finish(log, destinationRoot, JobStatus.STOPPED);
            Assert.Equal(ExecutionLogging.Interfaces.ReportStatus.STOPPED, log.ProcessReport.Status);
        }

        [Fact]
        public void WarningLogKeepsOnlyTheEmptyMissingEndFolders()
        {
            var (source, destinationRoot) = CardAndCopy();
            var (sourceNode, destinationNode) = Nodes(source, MHLType.ASC_MHL, destinationLogAndMhl: false);
            var log = new ExecutionLog(sourceNode, destinationNode, false, Guid.NewGuid(), Guid.Empty);
            var a = Path.Combine(source, "A");
            // A, A/B and A/D are missing folders and a file under A/B is missing; only A/D is an
            // end folder with nothing missing below it, so one folder remains.
            log.LogMissingFolder(a);
            log.LogMissingFolder(Path.Combine(a, "B"));
            log.LogMissingFile(Path.Combine(a, "B", "c.mov"));
            log.LogMissingFolder(Path.Combine(a, "D"));
            log.LogModifiedFile(Path.Combine(source, "Clips", "a.mov"));

            // Before Finish there is no warning log yet, only the counts.
            Assert.Null(log.GetWarningLog(out int missingFolders, out int missingFiles, out int modifiedFiles));
            // The folder count is already 1 before Finish, so A and A/B are left out of the counts
            // as well as the file.
            Assert.Equal((1, 1, 1), (missingFolders, missingFiles, modifiedFiles));

            var logs = Finish(log, destinationRoot, JobStatus.COMPLETED_WITH_WARNINGS);
            // After Finish the same call returns the path Finish reported.
            Assert.Equal(logs["WarningLog"], log.GetWarningLog(out _, out _, out _));
            var warningLog = File.ReadAllText(logs["WarningLog"]);
            Assert.Contains($"Missing folders:{Environment.NewLine}- {Path.Combine(a, "D")}{Environment.NewLine}", warningLog);
            // A itself is not listed, having missing entries below it.
            Assert.DoesNotContain($"- {a}{Environment.NewLine}", warningLog);
            Assert.Contains($"Modified files:{Environment.NewLine}- {Path.Combine(source, "Clips", "a.mov")}", warningLog);
        }

        [Fact]
        public void TrialChecksumsKeepTheirLengthBehindTheTrialPrefix()
        {
            // Slots in order: checkpoint abc, HashA for copy read and copy write, a null
            // verification source, an empty verification destination, and one ten-character legacy
            // checksum.
            var hashes = new HashValues(HashTypeEnum.XXH64, "abc", HashA, HashA, null, string.Empty, new[] { "a1b2c3d4e5" });

            var obscured = ExecutionLog.ObscureChecksums(hashes);

            // The prefix TRIAL- takes the place of the first six characters. The 16-character
            // HashA keeps its last ten, the ten-character legacy value keeps d4e5, and abc,
            // shorter than the prefix, keeps nothing.
            Assert.Equal("TRIAL-" + HashA.Substring(6), obscured.CopyReadHash);
            Assert.Equal("TRIAL-", obscured.CheckpointHash);
            Assert.Null(obscured.VerificationSourceHash);
            Assert.Equal(string.Empty, obscured.VerificationDestinationHash);
            Assert.Equal(new[] { "TRIAL-d4e5" }, obscured.LegacyChecksums);
            // Null and empty inputs come back unchanged, and the longer values keep their length.
            Assert.Equal(HashA.Length, obscured.CopyWriteHash.Length);
        }
    }
}
