/*
 * Reads a Halibut data stream fully into a byte array through its receiver.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public static class DataStreamExtensionMethods
{
    public static async Task<byte[]> ToBytes(this DataStream dataStream, CancellationToken cancellationToken)
    {
        byte[]? bytes = null;
        await dataStream.Receiver().ReadAsync(async (stream, cancellationToken) =>
        {
            // A MemoryStream source is turned into an array directly and skips the async copy;
            // other streams are first buffered into a temporary MemoryStream.
            if (stream is MemoryStream memoryStream)
            {
                bytes = memoryStream.ToArray();
                return;
            }

            using var readStream = new MemoryStream();
            await stream.CopyToAsync(readStream, cancellationToken);
            bytes = readStream.ToArray();
        }, cancellationToken);

        // Returns an empty array if the read callback never assigned bytes.
        return bytes ?? Array.Empty<byte>();
    }
}
