// Stand-in for the Octodiff library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Text;
using Octodiff.Diagnostics;

namespace Octodiff.Core;

/// <summary>
/// Receives a delta: "copy this range of the basis file" and "write these new bytes", then the
/// hash the rebuilt file must have.
/// </summary>
public interface IDeltaWriter
{
    void WriteCopyCommand(long offset, long length);
    void WriteDataCommand(byte[] buffer, int offset, int count);
    void Finish(byte[] expectedNewFileHash);
}

public interface IDeltaReader
{
    byte[] ExpectedHash { get; }
    void Apply(Action<byte[]> writeData, Action<long, long> copy);
}

/// <summary>
/// Builds the delta that turns the file described by a signature into a new file, by sliding a
/// window over the new file and copying every chunk the basis file already has.
/// </summary>
public class DeltaBuilder
{
    const int MaximumPendingData = 1024 * 1024;

    public void BuildDelta(Stream newFileStream, ISignatureReader signatureReader, IDeltaWriter deltaWriter)
    {
        var signature = signatureReader.ReadSignature();
        var chunkSize = signature.ChunkSize;
        var chunksByChecksum = signature.Chunks
            .Where(c => c.Length == chunkSize)
            .GroupBy(c => c.RollingChecksum)
            .ToDictionary(g => g.Key, g => g.ToList());

        using var newFileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        var buffer = new byte[Math.Max(4 * chunkSize, 4 * MaximumPendingData)];
        var filled = 0;
        var position = 0; // window start, as an index into buffer
        var pendingStart = 0; // start of bytes not yet written, as an index into buffer
        var endOfFile = false;
        uint checksum = 0;
        var checksumValid = false;

        void Fill()
        {
            while (!endOfFile && filled < buffer.Length)
            {
                var read = newFileStream.Read(buffer, filled, buffer.Length - filled);
                if (read == 0)
                {
                    endOfFile = true;
                    break;
                }
                newFileHash.AppendData(buffer, filled, read);
                filled += read;
            }
        }

        void FlushPending(int upTo)
        {
            if (upTo > pendingStart)
                deltaWriter.WriteDataCommand(buffer, pendingStart, upTo - pendingStart);
            pendingStart = upTo;
        }

        Fill();
        while (true)
        {
            if (filled - position < chunkSize && !endOfFile)
            {
                // Slide the unread part (from the first unwritten byte) to the front and refill.
                FlushPending(position);
                var keep = filled - pendingStart;
                Array.Copy(buffer, pendingStart, buffer, 0, keep);
                position -= pendingStart;
                filled = keep;
                pendingStart = 0;
                Fill();
            }

            if (filled - position < chunkSize)
                break;

            if (!checksumValid)
            {
                checksum = Adler32.Compute(buffer, position, chunkSize);
                checksumValid = true;
            }

            if (chunksByChecksum.TryGetValue(checksum, out var candidates))
            {
                var hash = FileFormat.Hash(buffer, position, chunkSize);
                var match = candidates.FirstOrDefault(c => c.Hash.AsSpan().SequenceEqual(hash));
                if (match != null)
                {
                    FlushPending(position);
                    deltaWriter.WriteCopyCommand(match.StartOffset, match.Length);
                    position += chunkSize;
                    pendingStart = position;
                    checksumValid = false;
                    continue;
                }
            }

            if (position + chunkSize < filled)
                checksum = Adler32.Rotate(checksum, buffer[position], buffer[position + chunkSize], chunkSize);
            else
                checksumValid = false;
            position++;

            if (position - pendingStart >= MaximumPendingData)
                FlushPending(position);
        }

        FlushPending(filled);
        deltaWriter.Finish(newFileHash.GetHashAndReset());
    }
}

/// <summary>
/// Writes a delta as binary: a header, then copy and data commands, then an end marker and the
/// SHA-1 hash of the new file.
/// </summary>
public class BinaryDeltaWriter : IDeltaWriter
{
    readonly BinaryWriter writer;

    public BinaryDeltaWriter(Stream stream)
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(FileFormat.DeltaHeader);
        writer.Write(FileFormat.HashAlgorithm);
    }

    public void WriteCopyCommand(long offset, long length)
    {
        writer.Write(FileFormat.CopyCommand);
        writer.Write(offset);
        writer.Write(length);
    }

    public void WriteDataCommand(byte[] buffer, int offset, int count)
    {
        writer.Write(FileFormat.DataCommand);
        writer.Write((long)count);
        writer.Write(buffer, offset, count);
    }

    public void Finish(byte[] expectedNewFileHash)
    {
        // Octodiff puts the expected hash in the delta's header, before any command. This stub
        // writes it here instead, after an end command, so the layout of its deltas differs from
        // Octodiff's.
        writer.Write(FileFormat.EndCommand);
        writer.Write(expectedNewFileHash.Length);
        writer.Write(expectedNewFileHash);
        writer.Flush();
    }
}

/// <summary>Joins copy commands of adjacent basis ranges into one before passing them on.</summary>
public class AggregateCopyOperationsDecorator : IDeltaWriter
{
    readonly IDeltaWriter decorated;
    long? pendingOffset;
    long pendingLength;

    public AggregateCopyOperationsDecorator(IDeltaWriter decorated)
    {
        this.decorated = decorated;
    }

    public void WriteCopyCommand(long offset, long length)
    {
        if (pendingOffset != null && pendingOffset + pendingLength == offset)
        {
            pendingLength += length;
            return;
        }
        FlushCopy();
        pendingOffset = offset;
        pendingLength = length;
    }

    public void WriteDataCommand(byte[] buffer, int offset, int count)
    {
        FlushCopy();
        decorated.WriteDataCommand(buffer, offset, count);
    }

    public void Finish(byte[] expectedNewFileHash)
    {
        FlushCopy();
        decorated.Finish(expectedNewFileHash);
    }

    void FlushCopy()
    {
        if (pendingOffset == null) return;
        decorated.WriteCopyCommand(pendingOffset.Value, pendingLength);
        pendingOffset = null;
        pendingLength = 0;
    }
}

public class BinaryDeltaReader : IDeltaReader
{
    readonly Stream stream;
    readonly IProgressReporter reporter;
    byte[]? expectedHash;

    public BinaryDeltaReader(Stream stream, IProgressReporter reporter)
    {
        this.stream = stream;
        this.reporter = reporter;
    }

    /// <summary>The hash the rebuilt file must have; known once the delta has been applied.</summary>
    public byte[] ExpectedHash => expectedHash ?? throw new InvalidOperationException("The delta has not been read yet.");

    public void Apply(Action<byte[]> writeData, Action<long, long> copy)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        FileFormat.ExpectHeader(reader, FileFormat.DeltaHeader, "delta");
        var hashAlgorithm = reader.ReadString();
        if (hashAlgorithm != FileFormat.HashAlgorithm)
            throw new InvalidDataException($"The delta uses {hashAlgorithm}; only {FileFormat.HashAlgorithm} is supported.");

        var buffer = new byte[1024 * 1024];
        while (true)
        {
            var command = reader.ReadByte();
            switch (command)
            {
                case FileFormat.CopyCommand:
                    copy(reader.ReadInt64(), reader.ReadInt64());
                    break;
                case FileFormat.DataCommand:
                    var remaining = reader.ReadInt64();
                    while (remaining > 0)
                    {
                        var count = (int)Math.Min(buffer.Length, remaining);
                        var chunk = reader.ReadBytes(count);
                        if (chunk.Length != count)
                            throw new InvalidDataException("The delta ends in the middle of a data command.");
                        writeData(chunk);
                        remaining -= count;
                    }
                    break;
                case FileFormat.EndCommand:
                    var hashLength = reader.ReadInt32();
                    // Octodiff's reader takes the expected hash from the delta's header, so
                    // ExpectedHash can be read before Apply. In this stub it is set only when the
                    // end command is reached, and reading it earlier throws.
                    expectedHash = reader.ReadBytes(hashLength);
                    return;
                default:
                    throw new InvalidDataException($"The delta holds an unknown command 0x{command:x2}.");
            }
            if (stream.CanSeek)
                reporter.ReportProgress("Applying delta", stream.Position, stream.Length);
        }
    }
}

/// <summary>Rebuilds the new file from the basis file and a delta.</summary>
public class DeltaApplier
{
    /// <summary>When false (the default), the rebuilt file must hash to the value the delta carries.</summary>
    public bool SkipHashCheck { get; set; }

    public void Apply(Stream basisFileStream, IDeltaReader delta, Stream outputStream)
    {
        var basis = basisFileStream;
        string? temporaryBasis = null;
        try
        {
            if (!basis.CanSeek)
            {
                temporaryBasis = Path.GetTempFileName();
                var copy = new FileStream(temporaryBasis, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
                basisFileStream.CopyTo(copy);
                basis = copy;
            }

            using var outputHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            var buffer = new byte[81920];
            delta.Apply(
                data =>
                {
                    outputStream.Write(data, 0, data.Length);
                    outputHash.AppendData(data);
                },
                (offset, length) =>
                {
                    basis.Seek(offset, SeekOrigin.Begin);
                    var remaining = length;
                    while (remaining > 0)
                    {
                        var read = basis.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        if (read == 0)
                            throw new InvalidDataException("The delta copies past the end of the basis file; it was built against a different file.");
                        outputStream.Write(buffer, 0, read);
                        outputHash.AppendData(buffer, 0, read);
                        remaining -= read;
                    }
                });
            outputStream.Flush();

            // Octodiff checks the result by seeking the output stream back to its start and
            // hashing it. This stub instead hashes the bytes as they are written, so here the
            // output stream need not be seekable.
            if (!SkipHashCheck && !outputHash.GetHashAndReset().AsSpan().SequenceEqual(delta.ExpectedHash))
                throw new InvalidDataException("Verification of the patched file failed: its hash does not match the one in the delta. The delta was probably built against a different basis file.");
        }
        finally
        {
            if (temporaryBasis != null)
                basis.Dispose();
        }
    }
}
