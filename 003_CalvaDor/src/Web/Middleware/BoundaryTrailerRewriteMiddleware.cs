/*
 * Rewrites multipart form bodies from older .NET clients so that a body ending with the boundary
 * and CRLF ends instead with the boundary and "--", which is how the closing delimiter is written.
 * The middleware checks the client version and content type, then wraps Request.Body in
 * MultipartFormContentBoundaryFixStream before calling the next component. The stream passes data
 * through while holding back the most recent replacementData.Length bytes, because it cannot tell
 * where the body ends until the inner stream returns 0. At that point it compares the held bytes
 * with the faulty trailer and emits either the replacement or the held bytes themselves.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;
using Octopus.Core.AutomationContexts;
using Octopus.Versioning.Semver;

namespace CalvaDor.Web.Middleware
{
    public class BoundaryTrailerRewriteMiddleware
    {
        /// <summary>
        /// Only clients reporting a version strictly below this one get the wrapped body.
        /// </summary>
        static readonly SemanticVersion MaximumClientVersion = new SemanticVersion("14.3.386");

        private readonly RequestDelegate next;

        public BoundaryTrailerRewriteMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context,
            IAutomationContext automationContext)
        {
            if (automationContext.IsOctopusDotNetClient
                && automationContext.OctopusDotNetClientVersion < MaximumClientVersion)
            {
                var request = context.Request;

                if (request.HasFormContentType)
                {
                    var boundary = request.GetMultipartBoundary();
                    // The charset from Content-Type, or UTF-8 when there is none, turns the
                    // boundary into the bytes that are matched.
                    if (!string.IsNullOrWhiteSpace(boundary) && MediaTypeHeaderValue.TryParse(request.ContentType, out var result)
                        && result.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Body = new MultipartFormContentBoundaryFixStream(request.Body, result.Encoding ?? Encoding.UTF8, boundary);
                    }
                }
            }

            await next.Invoke(context);
        }
    }

    public class MultipartFormContentBoundaryFixStream : Stream
    {
        readonly Stream stream;
        readonly byte[] incorrectBoundaryTrailer;

        /// <summary>
        /// Starts as the boundary plus "--". At end of stream it is swapped for the held-back bytes
        /// when they are not the faulty trailer, so those bytes go out unchanged.
        /// </summary>
        byte[] replacementData;

        /// <summary>
        /// Equals the full length after construction, so ShouldReturnReplacementData stays false
        /// until ReturnReplacementData has emitted part of the tail.
        /// </summary>
        int numberOfBytesRemainingFromReplacement;
        /// <summary>
        /// Holds the newest bytes read, withheld until more data shows they are not the tail.
        /// Always replacementData.Length long once allocated.
        /// </summary>
        byte[]? storedBytes;
        bool end;

        public MultipartFormContentBoundaryFixStream(Stream body, Encoding encoding, string boundary)
        {
            stream = body;
            replacementData = encoding.GetBytes($"{boundary}--");
            incorrectBoundaryTrailer = encoding.GetBytes($"{boundary}\r\n");
            numberOfBytesRemainingFromReplacement = replacementData.Length;
        }

        int NumberOfStoredBytes => storedBytes?.Length ?? 0;
        bool ShouldReturnReplacementData => numberOfBytesRemainingFromReplacement < replacementData.Length;
        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => stream.Position;
            set => stream.Position = value;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> outputBuffer, CancellationToken cancellationToken = new CancellationToken())
        {
            var count = outputBuffer.Length;

            if (end)
            {
                return 0;
            }

            // An earlier call emitted only part of the tail because the caller's buffer was small,
            // so this call continues from where it stopped.
            if (ShouldReturnReplacementData)
            {
                return ReturnReplacementData(outputBuffer, count);
            }

            var tempBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(count + replacementData.Length);

            try
            {
                // Example with count 100 and a 5-byte replacement: the first call must read at
                // least 6 bytes and asks for up to 105. Later calls, with 5 bytes stored, have no
                // minimum and ask for up to 100.
                var (minBytesToRead, maxBytesToRead) = GetRangeOfNumberOfBytesToRead(count);

                // Read while we don't read enough from the stream.
                var numberOfBytesRead = 0;
                var readOffset = NumberOfStoredBytes;
                do
                {
                    // Requests at least one byte, since a zero-length request would also return 0
                    // and look like end of stream.
                    var bytesToReadFromStream = Math.Max(maxBytesToRead - numberOfBytesRead, 1);
                    var bytesReadFromStream = await stream.ReadAsync(tempBuffer.AsMemory(readOffset, bytesToReadFromStream), cancellationToken);

                    // The inner stream ended before anything was held back, so what was read is
                    // returned as is and the stream is marked finished.
                    if (storedBytes == null && bytesReadFromStream == 0)
                    {
                        UpdateOutputBuffer(tempBuffer, outputBuffer, numberOfBytesRead);
                        end = true;
                        return numberOfBytesRead;
                    }

                    readOffset += bytesReadFromStream;
                    numberOfBytesRead += bytesReadFromStream;
                } while (numberOfBytesRead < minBytesToRead);

                // Continuing the example: 5 stored plus 100 read gives 105 bytes in the buffer,
                // the first 100 are returned, and bytes 100 to 104 become the new store.
                if (numberOfBytesRead > 0)
                {
                    ReadFromStoreIntoTempBuffer(tempBuffer);
                    var finalNumberOfBytesRead = WriteToStoreFromTempBuffer(tempBuffer, numberOfBytesRead);
                    UpdateOutputBuffer(tempBuffer, outputBuffer, finalNumberOfBytesRead);
                    return finalNumberOfBytesRead;
                }

                // Reached only when the inner stream returned 0 with bytes held back, so those
                // bytes are the body's tail.
                if (!incorrectBoundaryTrailer.SequenceEqual(storedBytes!))
                {
                    replacementData = storedBytes!;
                }
                return ReturnReplacementData(outputBuffer, count);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(tempBuffer, true);
            }
        }

        public override async Task<int> ReadAsync(byte[] outputBuffer, int offset, int count, CancellationToken cancellationToken)
        {
            return await ReadAsync(outputBuffer: outputBuffer.AsMemory(offset, count), cancellationToken: cancellationToken);
        }

        void ReadFromStoreIntoTempBuffer(byte[] tempBuffer)
        {
            if (storedBytes != null)
            {
                Buffer.BlockCopy(storedBytes, 0, tempBuffer, 0, storedBytes.Length);
            }
        }

        int WriteToStoreFromTempBuffer(byte[] tempBuffer, int numberOfBytesRead)
        {
            // Everything in the buffer except its last replacementData.Length bytes can be
            // returned now.
            var finalNumberOfBytesRead = NumberOfStoredBytes + numberOfBytesRead - replacementData.Length;

            storedBytes ??= new byte[replacementData.Length];

            Buffer.BlockCopy(tempBuffer, finalNumberOfBytesRead, storedBytes, 0, replacementData.Length);
            return finalNumberOfBytesRead;
        }

        static void UpdateOutputBuffer(byte[] tempBuffer, Memory<byte> outputBuffer, int numberOfBytesRead)
        {
            if (numberOfBytesRead > 0)
            {
                tempBuffer[..numberOfBytesRead].CopyTo(outputBuffer);
            }
        }

        (int minBytesToRead, int maxBytesToRead) GetRangeOfNumberOfBytesToRead(int count)
        {
            // We don't know the length of the stream so we can't store it somehow and wait until the stream has finished reading.
            // The data to replace is the last thing in the stream. Thus we need to hold onto replacementData.Length
            // bytes that we have read from the stream.
            var minBytesToRead = storedBytes == null
                ? replacementData.Length + 1
                : 0;

            // The stored bytes already sit at the front of the rented buffer, so they are
            // subtracted to keep the total within count plus replacementData.Length.
            var maxBytesToRead = count + replacementData.Length - NumberOfStoredBytes;
            return (minBytesToRead, maxBytesToRead);
        }

        public int ReturnReplacementData(Memory<byte> outputBuffer, int count)
        {
            var numberOfBytesToReturn = Math.Min(numberOfBytesRemainingFromReplacement, count);
            // Offset of the first byte not yet emitted. For example, with a 7-byte replacement and
            // 4 bytes left, the position is 3.
            var position = replacementData.Length - numberOfBytesRemainingFromReplacement;
            replacementData[new Range(position, position + numberOfBytesToReturn)].CopyTo(outputBuffer);
            numberOfBytesRemainingFromReplacement -= numberOfBytesToReturn;

            end = numberOfBytesRemainingFromReplacement <= 0;

            return numberOfBytesToReturn;
        }

        /// <summary>
        /// Only asynchronous reads are supported, so synchronous reads, seeking and writing throw.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int ReadByte() => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void Flush() => stream.Flush();
    }
}
