/*
 * Produces GUIDs whose first eight bytes are random and whose last eight bytes carry a tick
 * counter. The counter belongs to each instance, starts at the current UTC time and is incremented
 * atomically on every call.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Octopus.Core.RelationalStorage.Converters;

public class SequentialGuidValueGenerator
{
    long currentTicks = DateTime.UtcNow.Ticks;

    public Guid Next()
    {
        var value = Guid.NewGuid();
        var timestamp = BitConverter.IsLittleEndian ? Interlocked.Increment(ref currentTicks) : BinaryPrimitives.ReverseEndianness(Interlocked.Increment(ref currentTicks));
        var source = MemoryMarshal.AsBytes(new ReadOnlySpan<long>(in timestamp));
        var dest = MemoryMarshal.AsBytes(new Span<Guid>(ref value));
        // Ticks of 0x0102030405060708 put 07 08 in bytes 8 and 9, and 01 to 06 in bytes 10 to 15,
        // high byte first.
        dest[8] = source[1];
        dest[9] = source[0];
        dest[10] = source[7];
        dest[11] = source[6];
        dest[12] = source[5];
        dest[13] = source[4];
        dest[14] = source[3];
        dest[15] = source[2];
        return value;
    }
}
