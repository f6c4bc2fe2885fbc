/*
 * Tests that write ASC MHL manifests with MhlController and read them back, each in its own
 * temporary folder that Dispose deletes. WriteFile puts content files under that folder, HashInfo
 * turns one into the record a transfer hands over, and Create writes a manifest and its chain for
 * a list of such records. Read runs the given processing calls on a fresh controller, collects
 * reported errors and then finalizes it, so FileHashes is complete when a test checks it. The
 * tests cover chain growth, a manifest edited after it was chained, legacy manifests, ignore
 * patterns, failed actions and scopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using Hash = FenleNex.Win.SharedDependencies.MHL.Legacy.Hash;
using Xunit;

namespace OffShoot.Tests
{
    public class MhlTests : IDisposable
    {
        /// <summary>
        /// The random "N"-format Guid gives each test class instance its own folder, so manifests
        /// and chains from different tests never meet.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mhltests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// File-system callbacks the controller takes in place of direct disk access; here they go
        /// to the real disk.
        /// </summary>
        private static readonly Func<string, FileMode, FileAccess, Stream> GetStream = (path, mode, access) => new FileStream(path, mode, access);
        private static readonly Func<string, bool> CreateFolder = path => { Directory.CreateDirectory(path); return true; };
        private static readonly Func<string, string, int> GetFileCount = (folder, pattern) => Directory.GetFiles(folder, pattern).Length;

        public MhlTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // Recursive, so it also removes the ascmhl folders that Create leaves behind.
            Directory.Delete(_root, true);
        }

        private string WriteFile(string relativePath, string content)
        {
            var path = Path.Combine(_root, relativePath);
            // Creates parents such as "Clips" for nested relative paths; it does nothing when they
            // already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Convert.ToHexString gives upper case, so the value is lowered to 32 lower-case hex
        /// digits before it is compared with manifest values.
        /// </summary>
        private static string Md5(string path) => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

        /// <summary>
        /// A record as the copy engine hands it over: copied, verified at the destination, no history.
        /// </summary>
        private FileHashInfo HashInfo(string path, DateTime hashDate, string history = null)
        {
            // The one MD5 serves as copy, verification and main hash, and source and destination
            // are the same path, so the record reads as a clean, verified copy unless a test
            // overrides a field.
            var md5 = Md5(path);
            var relative = Path.GetRelativePath(_root, path);
            return new FileHashInfo
            {
                Size = new FileInfo(path).Length,
                CreationDate = File.GetCreationTimeUtc(path),
                LastModificationDate = File.GetLastWriteTimeUtc(path),
                FileNameSource = path,
                RelativePathSource = relative,
                FileNameDestination = path,
                RelativePathDestination = relative,
                CopySourceHash = md5,
                VerificationSourceHash = md5,
                HistorySourceHash = history,
                HashDate = hashDate,
                md5 = md5,
                MainHashType = MHLSupportedHashTypeEnum.MD5,
            };
        }

        private string Create(List<FileHashInfo> hashes, HashSet<string> scopes = null, string[] ignore = null)
        {
            // Each call uses a new controller, so a second Create has to find the earlier manifest
            // through the files on disk.
            var controller = new MhlController(new CancellationTokenSource(), File.Exists, GetStream);
            // "TESTSRC" is the source name that appears in the manifest file name. A null scope
            // set becomes empty and a null ignore list adds no user patterns; the out value is the
            // written manifest's path.
            Assert.True(controller.CreateMHL(_root, "TESTSRC", File.Exists, CreateFolder, GetFileCount, GetStream,
                new CreatorInfo(appName: "OffShoot", appVersion: "1.0", host: "testhost"), hashes, scopes ?? new HashSet<string>(),
                MhlProcess.TRANSFER, ignore, null, null, out string fileName));
            return fileName;
        }

        private static MhlController Read(Action<MhlController> process, List<string> errors = null, string rootScope = null)
        {
            var controller = new MhlController(new CancellationTokenSource(), File.Exists, GetStream, rootScope);
            // Errors come out as "manifest: message". Without an errors list they are dropped, and
            // only FileHashes is checked.
            controller.ProgressChanged += (sender, total, manifest, count, error, finished) => { if (error != null) errors?.Add(manifest + ": " + error); };
            process(controller);
            // The controller is finalized after all processing calls and before any test reads
            // FileHashes.
            controller.FinalizeMhlProcessing();
            return controller;
        }

        [Fact]
        public void AscMhl_WrittenForFolder_ReadsBackSameHashesThroughChain()
        {
            var a = WriteFile("a.mov", "first clip");
            var b = WriteFile(Path.Combine("Clips", "b.mov"), "second clip");

            var manifest = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow), HashInfo(b, DateTime.UtcNow) });

            // The manifest goes into "ascmhl" under the root, named by sequence number, source
            // name and a UTC timestamp ending in Z.
            Assert.Equal(Path.Combine(_root, "ascmhl"), Path.GetDirectoryName(manifest));
            Assert.Matches(@"^0001_TESTSRC_\d{4}-\d{2}-\d{2}_\d{6}Z\.mhl$", Path.GetFileName(manifest));
            var chain = Path.Combine(_root, "ascmhl", "ascmhl_chain.xml");
            Assert.True(File.Exists(chain));

            var errors = new List<string>();
            // Reading starts from the chain file, not the manifest, so the chain's record of the
            // manifest is checked as well.
            var reader = Read(c => c.ProcessMhlHistory(chain), errors);

            Assert.Empty(errors);
            // Keys are absolute paths, which is why they can be compared with the paths WriteFile
            // returned.
            Assert.Equal(new[] { a, b }.OrderBy(p => p), reader.FileHashes.Keys.OrderBy(p => p));
            foreach (var path in new[] { a, b })
            {
                var hash = Assert.IsType<HashType>(reader.FileHashes[path]);
                Assert.Equal(Md5(path), hash.md5.Value);
                // A first-generation entry carries the action original.
                Assert.Equal(ActionAttributeType.original, hash.md5.action);
            }
        }

        [Fact]
        public void AscMhl_ManifestChangedAfterChain_IsReportedAndNotRead()
        {
            var a = WriteFile("a.mov", "first clip");
            var manifest = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow) });
            // The file's MD5 is overwritten with 32 zeros, so the manifest's content no longer
            // matches the c4 hash that the chain recorded for it.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(Md5(a), new string('0', 32)));

            var errors = new List<string>();
            var reader = Read(c => c.ProcessMhlHistory(Path.Combine(_root, "ascmhl", "ascmhl_chain.xml")), errors);

            Assert.Equal(new[] { Path.GetFileName(manifest) + ": MHL c4 hash mismatch." }, errors);
            // The rejected manifest adds no entries at all.
            Assert.Empty(reader.FileHashes);
        }

        [Fact]
        public void LegacyMhl_ReadBySingleManifest_KeysRelativeToManifestFolder()
        {
            var folder = Path.Combine(_root, "Card");
            Directory.CreateDirectory(folder);
            // A version 1.1 hashlist in the older format with an xxhash64be checksum, not an ASC
            // MHL manifest.
            var mhl = Path.Combine(folder, "Card_2024-01-02_130501.mhl");
            File.WriteAllText(mhl,
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<hashlist version=\"1.1\">\n" +
                "  <creatorinfo><name>Tester</name><username>tester</username><hostname>testhost</hostname><tool>OffShoot 1.0</tool>" +
                "<startdate>2024-01-02T13:05:01Z</startdate><finishdate>2024-01-02T13:06:01Z</finishdate></creatorinfo>\n" +
                "  <hash><file>Clips/b.mov</file><size>11</size><lastmodificationdate>2024-01-02T13:00:00Z</lastmodificationdate>" +
                "<xxhash64be>0123456789abcdef</xxhash64be><hashdate>2024-01-02T13:05:30Z</hashdate></hash>\n" +
                "</hashlist>\n");

            // An earlier manifest lists the same clip without the optional hashdate; the clip that
            // follows it in the later one is still read.
            var earlier = Path.Combine(folder, "Card_2024-01-01_120000.mhl");
            File.WriteAllText(earlier, File.ReadAllText(mhl).Replace("<hashdate>2024-01-02T13:05:30Z</hashdate>", ""));
            File.WriteAllText(mhl, File.ReadAllText(mhl).Replace("</hash>\n", "</hash>\n  <hash><file>Clips/c.mov</file><size>5</size>" +
                "<lastmodificationdate>2024-01-02T13:00:00Z</lastmodificationdate><xxhash64be>00000000000000ff</xxhash64be></hash>\n"));

            // Processing runs oldest first, so Clips/b.mov is read twice and c.mov only from the
            // later file.
            var reader = Read(c => { c.ProcessSingleManifest(earlier); c.ProcessSingleManifest(mhl); });

            // Legacy keys join the manifest's own folder with the listed path, for example Card
            // plus Clips/b.mov.
            var key = Path.Combine(folder, "Clips", "b.mov");
            // Single: the entry listed in both manifests ends up as one key.
            var hash = Assert.IsType<Hash>(Assert.Single(reader.FileHashes, kv => kv.Key == key).Value);
            Assert.Equal("0123456789abcdef", hash.Xx64HashBE);
            Assert.Equal(11, hash.Size);
            Assert.Contains(Path.Combine(folder, "Clips", "c.mov"), reader.FileHashes.Keys);
        }

        [Fact]
        public void AscMhl_DefaultIgnorePatternsLeaveFilesOut_UserPatternsOnlyListed()
        {
            var a = WriteFile("a.mov", "first clip");
            var dsStore = WriteFile(".DS_Store", "finder");
            var inAscmhl = WriteFile(Path.Combine("Clips", "ascmhl", "old.mhl"), "old");
            var tmp = WriteFile("b.tmp", "kept");

            // "*.tmp" is the only user pattern, set beside the built-in ones.
            var manifest = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow), HashInfo(dsStore, DateTime.UtcNow), HashInfo(inAscmhl, DateTime.UtcNow), HashInfo(tmp, DateTime.UtcNow) },
                ignore: new[] { "*.tmp" });

            var reader = Read(c => c.ProcessMhlHistory(Path.Combine(_root, "ascmhl", "ascmhl_chain.xml")));
            // .DS_Store and the file inside a folder named ascmhl are left out, but b.tmp stays
            // even though a user pattern matches it.
            Assert.Equal(new[] { a, tmp }.OrderBy(p => p), reader.FileHashes.Keys.OrderBy(p => p));

            XNamespace ns = "urn:ASC:MHL:v2.0";
            var patterns = XDocument.Load(manifest).Descendants(ns + "pattern").Select(p => p.Value);
            // The manifest lists the built-in patterns first, then the user's, in this order.
            Assert.Equal(new[] { ".DS_Store", "ascmhl", "*.tmp" }, patterns);
        }

        [Fact]
        public void AscMhl_SecondManifest_GrowsChainAndLaterVerificationWins()
        {
            var a = WriteFile("a.mov", "first clip");
            // The first hash date is five minutes earlier, so the second manifest's entry is the
            // newer one.
            var first = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow.AddMinutes(-5)) });
            // History equal to the current MD5 marks the second pass as a re-verification of the
            // same content.
            var second = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow, history: Md5(a)) });

            Assert.StartsWith("0001_", Path.GetFileName(first));
            Assert.StartsWith("0002_", Path.GetFileName(second));
            var chain = Path.Combine(_root, "ascmhl", "ascmhl_chain.xml");
            XNamespace ns = "urn:ASC:MHL:DIRECTORY:v2.0";
            var entries = XDocument.Load(chain).Descendants(ns + "hashlist").ToList();
            // The chain holds one hashlist entry per manifest, numbered 1 and 2.
            Assert.Equal(new[] { "1", "2" }, entries.Select(e => e.Attribute("sequencenr").Value));
            Assert.Equal(new[] { Path.GetFileName(first), Path.GetFileName(second) }, entries.Select(e => e.Element(ns + "path").Value));

            var reader = Read(c => c.ProcessMhlHistory(chain));
            var hash = Assert.IsType<HashType>(Assert.Single(reader.FileHashes).Value);
            // With both generations read, the later verified entry replaces the first one's
            // original.
            Assert.Equal(ActionAttributeType.verified, hash.md5.action);
        }

        [Fact]
        public void AscMhl_HistoryOrDestinationMismatch_IsMarkedFailed()
        {
            var a = WriteFile("a.mov", "first clip");
            var b = WriteFile("b.mov", "second clip");
            // A history of 32 ones does not match the file's MD5.
            var badHistory = HashInfo(a, DateTime.UtcNow, history: new string('1', 32));
            var badVerification = HashInfo(b, DateTime.UtcNow);
            // A verification hash that differs from the copy hash.
            badVerification.VerificationSourceHash = new string('2', 32);
            Create(new List<FileHashInfo> { badHistory, badVerification });

            var reader = Read(c => c.ProcessMhlHistory(Path.Combine(_root, "ascmhl", "ascmhl_chain.xml")));
            // Either kind of mismatch is written with the action failed.
            Assert.All(new[] { a, b }, path => Assert.Equal(ActionAttributeType.failed, ((HashType)reader.FileHashes[path]).md5.action));
        }

        [Fact]
        public void AscMhl_ScopeGetsOwnManifestReferencedByParent_AndIsReportedAsScope()
        {
            var a = WriteFile("a.mov", "first clip");
            var b = WriteFile(Path.Combine("A001", "b.mov"), "second clip");

            // "A001" is a scope, so b.mov goes into its own manifest under A001/ascmhl.
            var rootManifest = Create(new List<FileHashInfo> { HashInfo(a, DateTime.UtcNow), HashInfo(b, DateTime.UtcNow) }, new HashSet<string> { "A001" });

            var scopeChain = Path.Combine(_root, "A001", "ascmhl", "ascmhl_chain.xml");
            XNamespace ns = "urn:ASC:MHL:v2.0";
            var reference = Assert.Single(XDocument.Load(rootManifest).Descendants(ns + "hashlistreference"));
            // The root manifest refers to the scope's manifest by a relative path with forward
            // slashes.
            Assert.StartsWith("A001/ascmhl/0001_TESTSRC_", reference.Element(ns + "path").Value);

            var reader = Read(c =>
            {
                c.ProcessMhlHistory(Path.Combine(_root, "ascmhl", "ascmhl_chain.xml"));
                c.ProcessMhlHistory(scopeChain);
            }, rootScope: _root);
            Assert.Equal(new[] { "A001" }, reader.Scopes);
            // Both chains together give both files, each under one key.
            Assert.Equal(new[] { a, b }.OrderBy(p => p), reader.FileHashes.Keys.OrderBy(p => p));
        }

        [Fact]
        public void AscMhl_ScopeTakesOnlyItsOwnFolder_SiblingsWithTheSameStartStayWithTheParent()
        {
            // A001_1 and A001B begin like A001 but are sibling folders; A001/B is nested inside
            // A001.
            var files = new[] { "a.mov", Path.Combine("A001", "b.mov"), Path.Combine("A001", "B", "c.mov"), Path.Combine("A001_1", "d.mov"), Path.Combine("A001B", "e.mov") };
            var hashes = files.Select(f => HashInfo(WriteFile(f, f), DateTime.UtcNow)).ToList();

            var rootManifest = Create(hashes, new HashSet<string> { "A001", "A001_1", Path.Combine("A001", "B") });

            XNamespace ns = "urn:ASC:MHL:v2.0";
            // Takes each element's path up to "/ascmhl/": for a reference that is its scope
            // folder, while a hash path keeps its full value. Ordinal order puts "A001B/e.mov"
            // before "a.mov" because upper case sorts first.
            string[] Listed(string manifest, string element) => XDocument.Load(manifest).Descendants(ns + element).Select(e => e.Element(ns + "path").Value.Split("/ascmhl/")[0]).OrderBy(p => p, StringComparer.Ordinal).ToArray();
            // Single: the A001 scope gets exactly one manifest.
            var scopeManifest = Directory.GetFiles(Path.Combine(_root, "A001", "ascmhl"), "*.mhl").Single();
            // The nested scope A001/B is not referenced by the root but by its parent scope, as
            // the next checks show.
            Assert.Equal(new[] { "A001", "A001_1" }, Listed(rootManifest, "hashlistreference"));
            // A001B is not a scope, so e.mov stays in the root manifest beside a.mov.
            Assert.Equal(new[] { "A001B/e.mov", "a.mov" }, Listed(rootManifest, "hash"));
            Assert.Equal(new[] { "B" }, Listed(scopeManifest, "hashlistreference"));
            // Inside A001 only b.mov is listed, relative to A001; c.mov belongs to scope B.
            Assert.Equal(new[] { "b.mov" }, Listed(scopeManifest, "hash"));
        }
    }
}
