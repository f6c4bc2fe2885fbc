/*
 * Tests three layers of storage: the local browser index over a temporary folder tree, the S3
 * client against a moto server on a free loopback port, and the shared engine's handling of
 * drives, hidden storage, network shares and buckets. StorageBrowserIndexTests builds a fresh tree
 * for each test and checks listing and the selection rules of each ViewMode. S3StorageTests makes
 * a new bucket per test, writes through the client's upload stream and reads back through its
 * input stream, comparing SHA-256 hashes. EngineStorageTests has its own moto server, resets the
 * engine's nodes around each test, restores the settings it changes, and polls with WaitFor where
 * the engine reacts later, as to an unplugged volume or a running transfer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Amazon.Runtime;
using Amazon.S3;
using Newtonsoft.Json;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using OffShootSettings;
using static OffShoot.Tests.EngineTestBase;
using Resources.Types;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.Exceptions;
using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.Utilities.Credentials;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// The storage browser's index, which its view models show and select through (the view models
/// themselves hold WPF types, which do not load off Windows).
/// </summary>
public class StorageBrowserIndexTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class once per test, so each test gets its own temp tree, and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("offshoot-storage-").FullName;

    public StorageBrowserIndexTests()
    {
        // The tree holds A001 with two clips, B002 with clip3 and an empty Sub folder, and
        // notes.txt and .hidden at the root. The dot file is the one that select-all must leave
        // unselected.
        Directory.CreateDirectory(Path.Combine(_root, "A001"));
        Directory.CreateDirectory(Path.Combine(_root, "B002", "Sub"));
        File.WriteAllText(Path.Combine(_root, "A001", "clip1.mov"), "1");
        File.WriteAllText(Path.Combine(_root, "A001", "clip2.mov"), "2");
        File.WriteAllText(Path.Combine(_root, "B002", "clip3.mov"), "3");
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "n");
        File.WriteAllText(Path.Combine(_root, ".hidden"), "h");
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The whole tree read at once, each directory in the view mode, as the browser's folder view
    /// models set it on the directories they show.
    /// </summary>
    private LocalIndexRoot Root(ViewMode mode) => new LocalIndexRoot(_root, lazyLoad: false) { SelectionMode = mode };

    /// <summary>
    /// Single throws when no item or more than one item has the name, so a wrong listing fails
    /// here.
    /// </summary>
    private static T Child<T>(IEnumerable<T> items, string name) where T : IIndexItem => items.Single(item => item.Name == name);

    [Fact]
    public void AMissingFileIsReadAsMissingAndAFolderReadThroughTheDriveAsItIs()
    {
        // A path that does not exist is reported with Exists and Hidden false rather than
        // throwing.
        var missing = new FileInformation(Path.Combine(_root, "A001", "gone.mov"));
        Assert.False(missing.Exists);
        Assert.False(missing.Hidden);

        var folder = Path.Combine(_root, "A001");
        // Reading a folder through a Drive rooted at the temp tree returns it as existing, with
        // the same last write time that Directory.GetLastWriteTimeUtc reports.
        var read = new Drive(_root, false, false).GetDirectoryInformation(folder);
        Assert.True(read.Exists);
        Assert.Equal(Directory.GetLastWriteTimeUtc(folder), read.LastWriteTimeUtc);
    }

    [Fact]
    public async Task BrowserIndexListsAFoldersDirectoriesAndFilesAndReturnsTheSelectionItWasGiven()
    {
        var root = Root(ViewMode.MultiSourceSelection);

        // Order() makes the checks independent of listing order. Hidden files are listed here;
        // only select-all skips them.
        Assert.Equal(new[] { "A001", "B002" }, root.Directories.Select(d => d.Name).Order());
        Assert.Equal(new[] { ".hidden", "notes.txt" }, root.Files.Select(f => f.Name).Order());

        // Selects one file inside B002 and the whole of A001. The result is the folder as one item
        // plus the file on its own, and root reports that a child is selected.
        var b002 = Child(root.Directories, "B002");
        Child(b002.Files, "clip3.mov").SelectionState = SelectionState.TRUE;
        Child(root.Directories, "A001").SelectionState = SelectionState.TRUE;

        var selected = await root.GetSelectedItems();
        Assert.Equal(new[] { Path.Combine(_root, "A001"), Path.Combine(_root, "B002", "clip3.mov") },
            selected.Select(item => item.FullPath).Order());
        Assert.True(root.ChildSelected);
    }

    [Fact]
    public async Task MultiSelectionFoldsAFullySelectedFolderIntoOneItemAndAPartialOneIntoItsChildren()
    {
        var root = Root(ViewMode.MultiSelection);
        var a001 = Child(root.Directories, "A001");

        // Selecting every child makes A001 itself TRUE, and the result is the folder alone instead
        // of its two files. Clearing one file makes both A001 and root INTERMEDIATE, and then only
        // clip2.mov is returned.
        a001.SelectAllChildren();
        Assert.Equal(SelectionState.TRUE, a001.SelectionState);
        Assert.Equal(new IIndexItem[] { a001 }, await root.GetSelectedItems());

        Child(a001.Files, "clip1.mov").SelectionState = SelectionState.FALSE;
        Assert.Equal(SelectionState.INTERMEDIATE, a001.SelectionState);
        Assert.Equal(SelectionState.INTERMEDIATE, root.SelectionState);
        Assert.Equal(new[] { Path.Combine(_root, "A001", "clip2.mov") }, (await root.GetSelectedItems()).Select(item => item.FullPath));
    }

    [Fact]
    public async Task SingleSelectionKeepsOnlyTheLastItemSelected()
    {
        var root = Root(ViewMode.SingleSelection);
        var clip1 = Child(Child(root.Directories, "A001").Files, "clip1.mov");
        var clip3 = Child(Child(root.Directories, "B002").Files, "clip3.mov");

        // clip1 and clip3 lie in different folders, yet selecting clip3 clears clip1, so single
        // selection applies across the whole tree.
        clip1.SelectionState = SelectionState.TRUE;
        clip3.SelectionState = SelectionState.TRUE;

        Assert.Equal(SelectionState.FALSE, clip1.SelectionState);
        Assert.Equal(new IIndexItem[] { clip3 }, await root.GetSelectedItems());
    }

    [Fact]
    public async Task MultiSourceSelectionDropsAFolderWhenSomethingInsideItIsPickedAndSkipsHiddenFilesOnSelectAll()
    {
        var root = Root(ViewMode.MultiSourceSelection);
        var b002 = Child(root.Directories, "B002");

        // Selecting a file inside an already selected folder turns the folder FALSE, so only the
        // file comes back, not the folder and the file together.
        b002.SelectionState = SelectionState.TRUE;
        Child(b002.Files, "clip3.mov").SelectionState = SelectionState.TRUE;
        Assert.Equal(SelectionState.FALSE, b002.SelectionState);
        Assert.Equal(new[] { Path.Combine(_root, "B002", "clip3.mov") }, (await root.GetSelectedItems()).Select(item => item.FullPath));

        // Clears everything first so select-all starts from nothing. Afterwards the dot file stays
        // FALSE while notes.txt is TRUE.
        root.DeselectAllChildren();
        root.SelectAllChildren();
        Assert.Equal(SelectionState.FALSE, Child(root.Files, ".hidden").SelectionState);
        Assert.Equal(SelectionState.TRUE, Child(root.Files, "notes.txt").SelectionState);
    }

    [Fact]
    public void NewFolderIsListedFirstUnderItsParentUntilTheNewFoldersAreRemoved()
    {
        var root = Root(ViewMode.SingleFolderSelectionFolderCreation);
        var a001 = Child(root.Directories, "A001");

        // InsertNewFolder puts the entry at index 0 of A001's directories, with its full path
        // under A001, but creates nothing on disk. RemoveNewFolders takes such entries out again.
        var newFolder = a001.InsertNewFolder("Day 2");

        Assert.Same(newFolder, a001.Directories[0]);
        Assert.Equal(Path.Combine(_root, "A001", "Day 2"), newFolder.FullPath);
        Assert.False(Directory.Exists(newFolder.FullPath));

        a001.RemoveNewFolders();
        Assert.DoesNotContain(a001.Directories, dir => dir.Name == "Day 2");
    }
}

/// <summary>
/// A local S3 server (Python's moto_server, which must be on the PATH) on a free port of 127.0.0.1,
/// started for the S3 tests and stopped after them.
/// </summary>
public sealed class MotoServerFixture : IDisposable
{
    /// <summary>
    /// Fixed credentials used by every client in these tests, both the program's client and the SDK
    /// client that makes buckets.
    /// </summary>
    public const string AccessKey = "testing";
    public const string SecretKey = "testing";
    private readonly Process _server;

    public string Endpoint { get; }

    public MotoServerFixture()
    {
        // Port 0 asks the OS for a free port. The listener is stopped once the port is read, so
        // the server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Endpoint = $"http://127.0.0.1:{port}";
        // Output and error are redirected and read asynchronously into empty handlers, which keeps
        // the pipes drained so the server is not blocked by a full buffer.
        _server = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        });
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        // Polls until any HTTP response arrives, sleeping 200 ms between tries. The filter retries
        // only while attempt is below 100 and the process is still running. After 100 retries, at
        // least 20 seconds, or once the server has exited, the HttpRequestException escapes and
        // the fixture fails to build.
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(Endpoint).GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (attempt < 100 && !_server.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Buckets are made by hand, as a user does in the provider's console: the program only uses them.
    /// </summary>
    public void CreateBucket(string bucket)
    {
        // Uses the SDK directly. Path-style addressing keeps the bucket in the URL path rather
        // than in the host name, which an IP endpoint needs.
        using var s3 = new AmazonS3Client(new BasicAWSCredentials(AccessKey, SecretKey),
            new AmazonS3Config { ServiceURL = Endpoint, ForcePathStyle = true });
        s3.PutBucketAsync(bucket).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes, and the wait ensures the server has exited
        // before the process handle is released.
        _server.Kill(true);
        _server.WaitForExit();
        _server.Dispose();
    }
}

public class S3StorageTests : IClassFixture<MotoServerFixture>
{
    private readonly MotoServerFixture _moto;

    public S3StorageTests(MotoServerFixture moto)
    {
        _moto = moto;
    }

    /// <summary>
    /// Builds the program's S3 client for a bucket on the local server with path-style addressing.
    /// </summary>
    private IS3Client Client(string bucket) =>
        S3ClientProvider.GetS3Client(_moto.Endpoint, bucket, MotoServerFixture.AccessKey, MotoServerFixture.SecretKey, usePathStyle: true);

    private string NewBucket()
    {
        // Twelve hex characters of a dashless GUID give each test its own bucket, such as
        // offshoot-3f2a9c1b7d4e, so tests do not share objects.
        var bucket = "offshoot-" + Guid.NewGuid().ToString("N")[..12];
        _moto.CreateBucket(bucket);
        return bucket;
    }

    /// <summary>
    /// Fixed UTC times and the Archive attribute, so the read-back test can compare them exactly.
    /// </summary>
    private static FileInformation Info(string name, long size) => new FileInformation(name, size, FileAttributes.Archive)
    {
        CreationTimeUtc = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc),
        LastWriteTimeUtc = new DateTime(2026, 12, 1, 9, 30, 15, DateTimeKind.Utc),
        LastAccessTimeUtc = new DateTime(2026, 12, 2, 10, 0, 0, DateTimeKind.Utc)
    };

    /// <summary>
    /// Writes in 1 MiB slices, the last one shorter: 11 MiB + 123 bytes becomes 11 full writes and
    /// one of 123 bytes. The default part size is 5,242,880 bytes, 5 MiB. Reading back right after
    /// Upload relies on disposing the stream to finish the upload.
    /// </summary>
    private static void Upload(IS3Client client, string key, byte[] data, long partSize = 5242880)
    {
        using var upload = client.GetOutputStream(key, Info(key, data.Length), default, 4, partSize);
        for (var offset = 0; offset < data.Length; offset += 1 << 20)
        {
            upload.Write(data, offset, Math.Min(1 << 20, data.Length - offset));
        }
    }

    /// <summary>
    /// Copies the whole object into memory through the client's input stream.
    /// </summary>
    private static byte[] Download(IS3Client client, string key)
    {
        using var download = client.GetInputStream(key);
        using var copy = new MemoryStream();
        download.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void ClientConnectsToTheBucketAndReportsIt()
    {
        var client = Client(NewBucket());

        Assert.NotNull(client);
        Assert.Equal(ConnectionStatus.OK, client.CheckConnection());
    }

    [Fact]
    public void BucketThatIsNotThereIsReportedAsNotExisting()
    {
        Assert.Equal(ConnectionStatus.BUCKET_DOES_NOT_EXIST, Client("offshoot-not-there").CheckConnection());
    }

    [Fact]
    public void FilesWrittenThroughTheUploadStreamReadBackWithMatchingChecksumsAndTheirFileInformation()
    {
        var client = Client(NewBucket());
        // With the 5 MiB part size, 11 MiB + 123 bytes splits into two full parts and a last part
        // of 1 MiB + 123 bytes, while 1000 bytes fits in one part.
        var large = RandomNumberGenerator.GetBytes(11 * 1024 * 1024 + 123);
        var small = RandomNumberGenerator.GetBytes(1000);
        // Keys are built with Path.Combine, so they use the platform's separator.
        var largeKey = Path.Combine("Day 1", "A001", "clip1.mov");
        var smallKey = Path.Combine("Day 1", "notes.txt");

        Upload(client, largeKey, large);
        Upload(client, smallKey, small);

        Assert.Equal(SHA256.HashData(large), SHA256.HashData(Download(client, largeKey)));
        Assert.Equal(SHA256.HashData(small), SHA256.HashData(Download(client, smallKey)));

        // The copy's read loop takes a short block for the end of the file, so a read fills the buffer.
        using (var download = client.GetInputStream(largeKey))
        {
            // 4 MiB is well inside the 11 MiB object, so a shorter count here cannot be the end of
            // the file.
            var block = new byte[4 * 1024 * 1024];
            Assert.Equal(block.Length, download.Read(block, 0, block.Length));
            Assert.Equal(large.AsSpan(0, block.Length).ToArray(), block);
        }

        // Size comes from the object, and the times and attribute are the ones Info attached at
        // upload.
        var information = client.GetFileInformation(largeKey);
        Assert.Equal(large.Length, information.Size);
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 15, DateTimeKind.Utc), information.LastWriteTimeUtc);
        Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), information.CreationTimeUtc);
        Assert.Equal(FileAttributes.Archive, information.Attributes);
    }

    [Fact]
    public void BucketIndexListsFoldersAndFilesFromTheRootOrTheOptionalPath()
    {
        var client = Client(NewBucket());
        // Each upload is one byte. The tree is Day 1 holding folder A001 and two files, plus one
        // file at the bucket root.
        Upload(client, Path.Combine("Day 1", "A001", "clip1.mov"), [1]);
        Upload(client, Path.Combine("Day 1", "clip2.mov"), [2]);
        Upload(client, Path.Combine("Day 1", "notes.txt"), [3]);
        Upload(client, "top.txt", [4]);

        // With a null path the root is the bucket itself, named after it, and lists only the top
        // level. With "Day 1" the listing starts there, and directory full paths stay relative to
        // the bucket.
        var root = new S3Root(client, null);
        Assert.Equal(client.Bucket, root.Name);
        Assert.Equal(new[] { "Day 1" }, root.Directories.Select(d => d.Name));
        Assert.Equal(new[] { "top.txt" }, root.Files.Select(f => f.Name));

        var day1 = new S3Root(client, "Day 1");
        Assert.Equal(new[] { Path.Combine("Day 1", "A001") }, day1.Directories.Select(d => d.FullPath));
        Assert.Equal(new[] { "clip2.mov", "notes.txt" }, day1.Files.Select(f => f.Name).Order());
        Assert.Equal(1, day1.Files.Single(f => f.Name == "clip2.mov").FileInformation.Size);

        // The *.mov pattern keeps clip2.mov and drops notes.txt, and with the pattern set, A001
        // does not appear among the directories either. "Day 2" was never written, so it reads as
        // not existing.
        Assert.True(client.GetItemsFromDirectory("Day 1", out var files, out var directories, out _, out _, out var error, searchPattern: "*.mov"));
        Assert.Null(error);
        Assert.Equal(new[] { Path.Combine("Day 1", "clip2.mov") }, files);
        Assert.Empty(directories);
        Assert.True(client.GetDirectoryInformation("Day 1").Exists);
        Assert.False(client.GetDirectoryInformation("Day 2").Exists);
    }

    [Fact]
    public void StreamsReportFailedRequestsAsS3Exception()
    {
        var client = Client(NewBucket());
        // Reading a missing key throws S3Exception, while its file information comes back null
        // rather than throwing.
        Assert.Throws<S3Exception>(() => Download(client, "missing.mov"));
        Assert.Null(client.GetFileInformation("missing.mov"));

        var noBucket = Client("offshoot-not-there");
        // Both uploads to a missing bucket throw S3Exception: 3 bytes, below the default 5 MiB
        // part size, and 6 MiB, above it.
        Assert.Throws<S3Exception>(() => Upload(noBucket, "clip.mov", [1, 2, 3]));
        Assert.Throws<S3Exception>(() => Upload(noBucket, "clip.mov", new byte[6 * 1024 * 1024]));
    }
}

/// <summary>
/// The engine's drives and buckets. The engine is one instance, so these run in the engine's
/// collection, one after the other with its other tests. The volume unplugged and plugged in is
/// the machine's /dev/shm, through the WMI watcher stand-in's unplugged-disks.conf.
/// </summary>
[Collection("Engine")]
public class EngineStorageTests : IClassFixture<MotoServerFixture>, IDisposable
{
    /// <summary>
    /// The volume that the tests unplug and plug back in by writing and deleting UnpluggedFile.
    /// </summary>
    private const string Volume = "/dev/shm";
    private readonly LANRINIAEngineProvider _engine = LANRINIAEngineProvider.Instance;
    /// <summary>
    /// Read each time a test instance is built, so Dispose can restore HideDisks after every test.
    /// </summary>
    private readonly string _hiddenBefore = SettingProvider.Instance.GetValue<string>("HideDisks");
    private readonly MotoServerFixture _moto;
    private readonly string _root = Directory.CreateTempSubdirectory("offshoot-engine-storage-").FullName;

    /// <summary>
    /// Runs before the first instance, so the credential store points at a per-process temp file
    /// before any test stores keys, unless the variable is already set.
    /// </summary>
    static EngineStorageTests()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OFFSHOOT_CREDENTIALS_FILE")))
            Environment.SetEnvironmentVariable("OFFSHOOT_CREDENTIALS_FILE",
                Path.Combine(Path.GetTempPath(), $"offshoot-tests-{Environment.ProcessId}", "credentials.json"));
    }

    public EngineStorageTests(MotoServerFixture moto)
    {
        _moto = moto;
        // The engine instance is shared, so nodes are reset per test. Dispose resets them again
        // and deletes the unplug file; File.Delete does nothing when the file is absent, and a
        // failing test does not leave the volume unplugged.
        _engine.ResetNodes();
    }

    public void Dispose()
    {
        File.Delete(UnpluggedFile);
        SettingProvider.Instance.SetValue("HideDisks", _hiddenBefore);
        _engine.ResetNodes();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Returns null when no unused Drive node has the volume as its root, and throws when more than
    /// one does.
    /// </summary>
    private Node UnusedNodeOf(string volume) => _engine.Unused.SingleOrDefault(node => node.Storage is Drive && node.Storage.RootPath == volume);

    [Fact]
    public void LoadedVolumesAreUnusedNodesAndADriveThatGoesOrComesLeavesOrJoinsTheLists()
    {
        // Expects one unused Drive node per ready volume, compared by root path after Distinct and
        // Order.
        _engine.LoadDrives(true);

        var volumes = DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.Name).Distinct().Order();
        Assert.Equal(volumes, _engine.Unused.Where(node => node.Storage is Drive).Select(node => node.Storage.RootPath).Order());
        Assert.True(_engine.DrivesLoaded);

        // Dropping the unused node on Sources returns the new source nodes. The first one is kept
        // to check that it leaves when the volume goes.
        var source = _engine.HandleDroppedNode(_engine.Sources, UnusedNodeOf(Volume), null)[0];
        Assert.Contains(source, _engine.Sources);

        // Listing the volume in UnpluggedFile makes it count as unplugged. Deleting the file
        // brings it back as a new unused node, with IsNew and HasNewDrives set.
        File.WriteAllText(UnpluggedFile, Volume + Environment.NewLine);
        // Gone from the connected storage first, then from the lists.
        WaitFor(() => !_engine.ConnectedStorage.Any(storage => storage.RootPath == Volume) && !_engine.Sources.Contains(source) && UnusedNodeOf(Volume) == null);

        File.Delete(UnpluggedFile);
        WaitFor(() => UnusedNodeOf(Volume) != null);
        Assert.True(UnusedNodeOf(Volume).Storage.IsNew);
        Assert.True(_engine.HasNewDrives);
    }

    [Fact]
    public void HiddenStorageStaysOutOfTheListsAfterAReloadUntilItIsShownAgain()
    {
        _engine.LoadDrives(true);
        var volume = UnusedNodeOf(Volume).Storage;

        // Hiding removes the unused node and adds the volume's identifier to HideDisks, a
        // semicolon-separated list. After a reload the reloaded storage is the only HiddenStorage
        // entry for the volume. Showing it brings the node back and removes the identifier from
        // the setting.
        _engine.HideStorage(volume);
        Assert.Null(UnusedNodeOf(Volume));
        Assert.Contains(volume, _engine.HiddenStorage);
        Assert.Contains(volume.Identifier, SettingProvider.Instance.GetValue<string>("HideDisks").Split(';'));

        _engine.LoadDrives(true);
        Assert.Null(UnusedNodeOf(Volume));
        var reloaded = _engine.ConnectedStorage.Single(storage => storage.RootPath == Volume);
        Assert.Equal(new[] { reloaded }, _engine.HiddenStorage.Where(storage => storage.RootPath == Volume));

        _engine.ShowStorage(reloaded);
        Assert.NotNull(UnusedNodeOf(Volume));
        Assert.DoesNotContain(reloaded, _engine.HiddenStorage);
        Assert.DoesNotContain(volume.Identifier, SettingProvider.Instance.GetValue<string>("HideDisks").Split(';'));
    }

    [Fact]
    public void AStoredShareIsListedWithTheDrivesAShareDroppedIsStoredAndRemovingItTakesItOut()
    {
        // Saved and restored in finally, as an empty string when nothing was stored.
        var uncPathsBefore = SettingProvider.Instance.GetValue<string>("UNCPaths");
        // Off Windows a share path names a folder under the working folder: made there, the dropped path exists.
        var dropped = Directory.CreateDirectory(Path.GetFullPath(@"\\offshoot-nas\clips\Day 1"));
        try
        {
            // The one stored share loads as a UNCDrive alongside the ordinary volumes, with its
            // last path part, media, as the volume name.
            SettingProvider.Instance.SetValue("UNCPaths", @"\\nas\media");
            _engine.LoadDrives(true);
            var stored = _engine.Unused.Single(node => node.Storage is UNCDrive);
            Assert.Equal((@"\\nas\media", "media"), (stored.Storage.RootPath, stored.Storage.VolumeName));
            Assert.NotNull(UnusedNodeOf(Volume));

            // Dropping a path inside a share gives a source rooted at the share,
            // \\offshoot-nas\clips, not at the dropped folder, and that share is appended to
            // UNCPathList after the stored one.
            var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { @"\\offshoot-nas\clips\Day 1" })[0];
            Assert.Equal(@"\\offshoot-nas\clips", Assert.IsType<UNCDrive>(source.Storage).RootPath);
            Assert.Equal(new[] { @"\\nas\media", @"\\offshoot-nas\clips" }, SettingProvider.Instance.UNCPathList);
            // It is listed with the disks as well, where the disk menu can remove it once unused.
            Assert.Single(_engine.Unused, node => node.Storage == source.Storage);

            // "Remove network drive" (NodeEntityMenu): out of the setting, the connected storage and the unused list.
            SettingProvider.Instance.RemoveUNCPath(stored.Storage.RootPath);
            // Taking the path out of the setting is not enough by itself: the connected storage
            // and the unused list are cleared by hand, and LoadDrives(false) must not bring the
            // share back.
            _engine.ConnectedStorage.Remove(stored.Storage);
            _engine.Unused.Remove(stored);
            _engine.LoadDrives(false);
            Assert.DoesNotContain(_engine.Unused, node => node.Storage.RootPath == @"\\nas\media");
            Assert.Equal(new[] { @"\\offshoot-nas\clips" }, SettingProvider.Instance.UNCPathList);
        }
        finally
        {
            SettingProvider.Instance.SetValue("UNCPaths", uncPathsBefore ?? string.Empty);
            dropped.Delete();
        }
    }

    [Fact]
    public async Task StoredBucketJoinsTheListsAndAsDestinationGetsTheSourceUploadedAndReadBackWithMatchingChecksums()
    {
        var bucketName = "offshoot-" + Guid.NewGuid().ToString("N")[..12];
        _moto.CreateBucket(bucketName);
        // As the Cloud settings store a bucket: the list of the provider, the keys in the credential store.
        var id = "S3Bucket_" + bucketName;
        var cloud = SettingProvider.Instance.GetSetting("CloudIntegration");
        var minioBefore = cloud.GetValue<string>("MinIO");
        // The provider detail of CloudIntegration holds a JSON array of buckets, here one entry
        // for the local bucket. The keys go to the credential store under the same id, and
        // UpdateS3Buckets then turns the entry into an unused Bucket node.
        cloud.SetValue(JsonConvert.SerializeObject(new[] { new LocalS3Bucket(id, _moto.Endpoint, bucketName, null, "Cloud", null, null) }), "MinIO");
        CredentialsHelper.SetCredentials(id, MotoServerFixture.AccessKey, MotoServerFixture.SecretKey, false);
        try
        {
            await _engine.UpdateS3Buckets();
            var bucketNode = _engine.Unused.Single(node => node.Storage.Identifier == id);
            Assert.IsType<Bucket>(bucketNode.Storage);

            var card = Path.Combine(_root, "CARD_S3");
            Directory.CreateDirectory(Path.Combine(card, "sub"));
            // A clip of 7 MiB + 11 bytes at the card's top level and a 4 KiB sound in a subfolder
            // check that relative paths survive the transfer.
            var clip = RandomNumberGenerator.GetBytes(7 * 1024 * 1024 + 11);
            var sound = RandomNumberGenerator.GetBytes(4096);
            File.WriteAllBytes(Path.Combine(card, "A001.mov"), clip);
            File.WriteAllBytes(Path.Combine(card, "sub", "A002.wav"), sound);

            // The card folder is dropped as a source path and the bucket node as the destination,
            // then Transfer starts the job. WaitFor polls until this source's transfer has an end
            // time, after which the status must be Completed.
            var source = _engine.HandleDroppedNode(_engine.Sources, null, new[] { card })[0];
            _engine.HandleDroppedNode(_engine.Destinations, bucketNode, null);
            _engine.Transfer();

            ITransfer transfer = null;
            WaitFor(() => (transfer = _engine.Transfers.OfType<ITransfer>().SingleOrDefault(t => t.SourceNode.Identifier == source.Identifier))?.EndTime != null);
            Assert.Equal(JobStatus.Completed, transfer.Status);

            // A separate client reads the objects back; each key is the card folder's name
            // followed by the file's relative path.
            var client = S3ClientProvider.GetS3Client(_moto.Endpoint, bucketName, MotoServerFixture.AccessKey, MotoServerFixture.SecretKey, usePathStyle: true);
            Assert.Equal(SHA256.HashData(clip), SHA256.HashData(Download(client, Path.Combine("CARD_S3", "A001.mov"))));
            Assert.Equal(SHA256.HashData(sound), SHA256.HashData(Download(client, Path.Combine("CARD_S3", "sub", "A002.wav"))));
        }
        finally
        {
            // Restores the bucket list and removes the credentials. UpdateS3Buckets must then drop
            // the bucket from the connected storage, which is checked after the finally.
            cloud.SetValue(minioBefore, "MinIO");
            CredentialsHelper.RemoveCredentials(id);
            await _engine.UpdateS3Buckets();
        }
        Assert.DoesNotContain(_engine.ConnectedStorage, storage => storage.Identifier == id);
    }

    /// <summary>
    /// Copies the whole object into memory through the client's input stream, as in S3StorageTests.
    /// </summary>
    private static byte[] Download(IS3Client client, string key)
    {
        using var download = client.GetInputStream(key);
        using var copy = new MemoryStream();
        download.CopyTo(copy);
        return copy.ToArray();
    }
}
