using System.IO.Hashing;
using System.Security.Cryptography;

// ReSharper disable RedundantCast

namespace ExecutionLogic.Logic;

/// <summary>
///     Computes a 128-bit XXHash digest using the xxHash128 implementation of System.IO.Hashing.
/// </summary>
public class XXH128 : HashAlgorithm
{
    /// <summary>
    /// One streaming state per instance; it is not safe to share an instance across threads hashing
    /// different data.
    /// </summary>
    private readonly XxHash128 _hash128;
    /// <summary>
    /// Stays null until the first HashFinal, so Hash returns null before any digest has been
    /// computed.
    /// </summary>
    private byte[]? _hash;

    /// <summary>
    ///     Initializes a new instance of the <see cref="XXH128" /> class.
    /// </summary>
    private XXH128()
    {
        _hash128 = new XxHash128();
        HashSizeValue = 128;
    }

    /// <summary>
    ///     Resets the state of the XXHash algorithm to its initial state, so that it can compute another XXHash from the beginning.
    /// </summary>
    public override void Initialize()
    {
        // Resets only the streaming state; the last finished digest in Hash is kept until the next
        // HashFinal.
        _hash128.Reset();
    }

    /// <summary>
    ///     When overridden in a derived class, gets the value of the computed hash code.
    /// </summary>
    ///
    /// <returns>
    ///     The latest hash code computed by the <see cref="HashAlgorithm" /> object.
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
    /// <param name="cbSize">The number of bytes in the <paramref name="array" /> to hash.</param>
    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _hash128.Append(array.AsSpan(ibStart, cbSize));
    }

    /// <summary>
    ///     Finalizes the hash value.
    /// </summary>
    /// <returns>The 128-bit finalized hash value.</returns>
    protected override byte[] HashFinal()
    {
        // Yields a 16-byte digest; reading the current hash does not reset the state, so that is
        // left to Initialize.
        _hash = _hash128.GetCurrentHash();
        return _hash;
    }

    /// <summary>
    ///     Creates an instance of the default implementation of <see cref="XXH128" /> for use.
    /// </summary>
    /// <returns>new instance of XXH128</returns>
    public static XXH128 Create()
    {
        return new XXH128();
    }
}
