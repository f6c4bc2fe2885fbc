using BusinessLogic.Engine;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// What the tests that drive the engine share: a temp folder of their own, the one engine instance
/// with its lists emptied before and after, a card to copy, and waiting for the transfers of a source.
/// </summary>
public abstract class EngineTestBase : IDisposable
{
    protected readonly string _root;
    protected readonly LANRINIAEngineProvider _engine = LANRINIAEngineProvider.Instance;

    protected EngineTestBase(string name)
    {
        _root = Path.Combine(Path.GetTempPath(), $"offshoot-{name}-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_root);
        _engine.ResetNodes();
    }

    public virtual void Dispose()
    {
        _engine.ResetNodes();
        try { Directory.Delete(_root, true); } catch { }
    }

    protected string Folder(params string[] parts)
    {
        var path = Path.Combine(new[] { _root }.Concat(parts).ToArray());
        Directory.CreateDirectory(path);
        return path;
    }

    protected static byte[] WriteFile(string path, int size, int seed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        File.WriteAllBytes(path, data);
        return data;
    }

    /// <summary>
    /// The card: a clip of a few MB and a sound file in a sub folder.
    /// </summary>
    protected virtual string Card(string name)
    {
        var card = Folder(name);
        WriteFile(Path.Combine(card, "A001.mov"), 3 * 1024 * 1024 + 17, 1);
        WriteFile(Path.Combine(card, "sub", "A002.wav"), 4096, 2);
        return card;
    }

    /// <summary>
    /// A mount point listed in this file counts as unplugged for the drive detector's stand-in.
    /// </summary>
    internal static readonly string UnpluggedFile = Path.Combine(AppContext.BaseDirectory, "unplugged-disks.conf");

    internal static void WaitFor(Func<bool> condition)
    {
        // The engine's lists change on other threads, so a look that meets a change looks again.
        bool Holds()
        {
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        var deadline = DateTime.Now.AddSeconds(20);
        while (!Holds() && DateTime.Now < deadline)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    protected List<ITransfer> TransfersOf(Node source) =>
        _engine.Transfers.OfType<ITransfer>().Where(transfer => transfer.SourceNode.Identifier == source.Identifier).ToList();

    /// <summary>
    /// Waits until the source has the given number of transfers and all of them have ended.
    /// </summary>
    protected List<ITransfer> WaitForTransfers(Node source, int count)
    {
        var deadline = DateTime.Now.AddSeconds(60);
        List<ITransfer> transfers;
        do
        {
            Thread.Sleep(50);
            transfers = TransfersOf(source);
        }
        while ((transfers.Count < count || transfers.Any(transfer => transfer.EndTime == null)) && DateTime.Now < deadline);

        Assert.Equal(count, transfers.Count);
        Assert.All(transfers, transfer => Assert.NotNull(transfer.EndTime));
        return transfers;
    }

    /// <summary>
    /// A write-only stream over a destination's own, for test drives that change what a copy meets.
    /// </summary>
    protected class WrappingStream(Stream inner) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
