using System.IO.Hashing;
using System.Security.Cryptography;

// ReSharper disable RedundantCast

namespace ExecutionLogic.Logic;

/// <summary>
///     Implements the XXHash-64 hash in C#.
/// </summary>
public class XXH64 : HashAlgorithm
{
    /// <summary>
    /// One streaming state per instance; it is not safe to share an instance across threads hashing
    /// different data.
    /// </summary>
    private readonly XxHash64 _hash64;
    /// <summary>
    /// Stays null until the first HashFinal, so Hash returns null before any digest has been
    /// computed.
    /// </summary>
    private byte[]? _hash;

    /// <summary>
    ///     Initializes a new instance of the <see cref="XXH64" /> class.
    /// </summary>
    private XXH64()
    {
        _hash64 = new XxHash64();
        HashSizeValue = 64;
    }

    /// <summary>
    ///     Resets the state of the XXHash algorithm to its initial state, so that it can compute another XXHash from the beginning.
    /// </summary>
    public override void Initialize()
    {
        // Resets only the streaming state; the last finished digest in Hash is kept until the next
        // HashFinal.
        _hash64.Reset();
    }

    /// <summary>
    ///     When overridden in a derived class, gets the value of the computed hash code.
    /// </summary>
    /// <returns>
    /// The latest hash code computed by the <see cref="HashAlgorithm"/> object.
    /// </returns>
    public override byte[]? Hash
    {
        get { return _hash; }
    }

    /// <summary>
    ///     The main entrypoint for the hashing algorithm. Computes the hash value, though the value is still not finalized.
    /// </summary>
    /// <param name="array">The array to hash.</param>
    /// <param name="ibStart">The position in the array at which to start hashing.</param>
    /// <param name="cbSize">The number of bytes in the <paramref name="array"/> to hash.</param>
    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _hash64.Append(array.AsSpan(ibStart, cbSize));
    }

    /// <summary>
    ///     Finalizes the hash value.
    /// </summary>
    /// <returns>The 64-bit finalized hash value.</returns>
    protected override byte[] HashFinal()
    {
        // Yields an 8-byte digest; reading the current hash does not reset the state, so that is
        // left to Initialize.
        _hash = _hash64.GetCurrentHash();
        return _hash;
    }

    /// <summary>
    ///     Creates an instance of the default implementation of <see cref="XXH64" /> for use.
    /// </summary>
    /// <returns>new instance of XXH64</returns>
    public static XXH64 Create()
    {
        return new XXH64();
    }
}
