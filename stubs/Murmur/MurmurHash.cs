// Stand-in for the Murmur hashing library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;

namespace Murmur;

/// <summary>Makes MurmurHash3 hash algorithms; the program asks for the 32-bit one.</summary>
public static class MurmurHash
{
    /// <summary>
    /// A MurmurHash3 x86 32-bit hash algorithm with the given seed. Its result is the 32-bit hash in
    /// little-endian order (4 bytes). <paramref name="managed"/> only chose between implementations
    /// that give the same hash; this one is always managed code.
    /// </summary>
    public static HashAlgorithm Create32(uint seed = 0, bool managed = true) => new Murmur32(seed);
}

/// <summary>MurmurHash3 x86 32-bit over everything fed in; the hashing itself is HashDepot's.</summary>
sealed class Murmur32 : HashAlgorithm
{
    readonly uint seed;
    readonly MemoryStream buffer = new();

    public Murmur32(uint seed)
    {
        this.seed = seed;
        HashSizeValue = 32;
    }

    public override void Initialize() => buffer.SetLength(0);

    protected override void HashCore(byte[] array, int ibStart, int cbSize) => buffer.Write(array, ibStart, cbSize);

    protected override byte[] HashFinal()
    {
        var hash = HashDepot.MurmurHash3.Hash32(new ReadOnlySpan<byte>(buffer.GetBuffer(), 0, (int)buffer.Length), seed);
        var result = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(result, hash);
        buffer.SetLength(0);
        return result;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) buffer.Dispose();
        base.Dispose(disposing);
    }
}
