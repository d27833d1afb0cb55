// Stand-in for the Octodiff library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Text;
using Octodiff.Diagnostics;

namespace Octodiff.Core;

/// <summary>
/// The checksum of one fixed-size chunk of the basis file: a weak rolling checksum that can be
/// slid one byte at a time over another file, and a SHA-1 hash that confirms a match.
/// </summary>
public class ChunkSignature
{
    public long StartOffset { get; init; }
    public short Length { get; init; }
    public uint RollingChecksum { get; init; }
    public byte[] Hash { get; init; } = Array.Empty<byte>();
}

public class Signature
{
    public Signature(int chunkSize, IReadOnlyList<ChunkSignature> chunks)
    {
        ChunkSize = chunkSize;
        Chunks = chunks;
    }

    public int ChunkSize { get; }
    public IReadOnlyList<ChunkSignature> Chunks { get; }
}

public interface ISignatureWriter
{
    void WriteMetadata(int chunkSize);
    void WriteChunk(ChunkSignature signature);
}

public interface ISignatureReader
{
    Signature ReadSignature();
}

static class FileFormat
{
    public static readonly byte[] SignatureHeader = Encoding.ASCII.GetBytes("SIGNATURE\u0001");
    public static readonly byte[] DeltaHeader = Encoding.ASCII.GetBytes("DELTA\u0001");
    public const string HashAlgorithm = "SHA1";
    public const string RollingAlgorithm = "Adler32";
    public const byte CopyCommand = 0x60;
    public const byte DataCommand = 0x80;
    public const byte EndCommand = 0x00;

    public static void ExpectHeader(BinaryReader reader, byte[] header, string what)
    {
        var actual = reader.ReadBytes(header.Length);
        if (!actual.AsSpan().SequenceEqual(header))
            throw new InvalidDataException($"The {what} is not in the expected format (unknown header).");
    }

    public static byte[] Hash(byte[] buffer, int offset, int count) => SHA1.HashData(buffer.AsSpan(offset, count));
}

/// <summary>Builds the signature of a basis file, chunk by chunk.</summary>
public class SignatureBuilder
{
    /// <summary>
    /// This stub fixes the chunk size at 2048. Octodiff's SignatureBuilder has a settable ChunkSize
    /// that defaults to 2048.
    /// </summary>
    const short ChunkSize = 2048;

    public void Build(Stream baseFile, ISignatureWriter signatureWriter)
    {
        signatureWriter.WriteMetadata(ChunkSize);
        var buffer = new byte[ChunkSize];
        long start = 0;
        int read;
        while ((read = ReadFull(baseFile, buffer)) > 0)
        {
            signatureWriter.WriteChunk(new ChunkSignature
            {
                StartOffset = start,
                Length = (short)read,
                RollingChecksum = Adler32.Compute(buffer, 0, read),
                Hash = FileFormat.Hash(buffer, 0, read)
            });
            start += read;
        }
    }

    internal static int ReadFull(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}

/// <summary>Writes a signature as binary: a header, the chunk size, then one record per chunk.</summary>
public class SignatureWriter : ISignatureWriter
{
    readonly BinaryWriter writer;

    public SignatureWriter(Stream signatureStream)
    {
        writer = new BinaryWriter(signatureStream, Encoding.UTF8, leaveOpen: true);
    }

    public void WriteMetadata(int chunkSize)
    {
        writer.Write(FileFormat.SignatureHeader);
        writer.Write(FileFormat.HashAlgorithm);
        writer.Write(FileFormat.RollingAlgorithm);
        writer.Write(chunkSize);
        writer.Flush();
    }

    public void WriteChunk(ChunkSignature signature)
    {
        writer.Write(signature.Length);
        writer.Write(signature.RollingChecksum);
        writer.Write(signature.Hash);
        writer.Flush();
    }
}

public class SignatureReader : ISignatureReader
{
    readonly Stream stream;
    readonly IProgressReporter reporter;

    public SignatureReader(Stream signatureStream, IProgressReporter reporter)
    {
        stream = signatureStream;
        this.reporter = reporter;
    }

    public Signature ReadSignature()
    {
        var source = stream;
        if (!source.CanSeek)
        {
            var copy = new MemoryStream();
            source.CopyTo(copy);
            copy.Position = 0;
            source = copy;
        }

        using var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: true);
        FileFormat.ExpectHeader(reader, FileFormat.SignatureHeader, "signature");
        var hashAlgorithm = reader.ReadString();
        var rollingAlgorithm = reader.ReadString();
        if (hashAlgorithm != FileFormat.HashAlgorithm || rollingAlgorithm != FileFormat.RollingAlgorithm)
            throw new InvalidDataException($"The signature uses {hashAlgorithm}/{rollingAlgorithm}; only {FileFormat.HashAlgorithm}/{FileFormat.RollingAlgorithm} is supported.");
        var chunkSize = reader.ReadInt32();
        var hashLength = SHA1.HashSizeInBytes;

        var chunks = new List<ChunkSignature>();
        long start = 0;
        while (source.Position < source.Length)
        {
            var length = reader.ReadInt16();
            var checksum = reader.ReadUInt32();
            var hash = reader.ReadBytes(hashLength);
            if (hash.Length != hashLength)
                throw new InvalidDataException("The signature ends in the middle of a chunk record.");
            chunks.Add(new ChunkSignature { StartOffset = start, Length = length, RollingChecksum = checksum, Hash = hash });
            start += length;
            reporter.ReportProgress("Reading signature", source.Position, source.Length);
        }
        return new Signature(chunkSize, chunks);
    }
}

/// <summary>A 32-bit Adler-style checksum that can roll one byte forward in constant time.</summary>
static class Adler32
{
    public static uint Compute(byte[] block, int offset, int count)
    {
        uint a = 1, b = 0;
        for (var i = offset; i < offset + count; i++)
        {
            a = (ushort)(a + block[i]);
            b = (ushort)(b + a);
        }
        return (b << 16) | a;
    }

    public static uint Rotate(uint checksum, byte remove, byte add, int chunkSize)
    {
        var b = (ushort)(checksum >> 16);
        var a = (ushort)checksum;
        a = (ushort)(a - remove + add);
        b = (ushort)(b - chunkSize * remove + a - 1);
        return ((uint)b << 16) | a;
    }
}
