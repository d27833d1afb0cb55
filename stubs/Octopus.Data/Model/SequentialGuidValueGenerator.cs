// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using System.Buffers.Binary;

namespace Octopus.Data.Model;

/// <summary>
/// Makes GUIDs that rise in the order SQL Server sorts uniqueidentifier values (last six bytes
/// first, then bytes 8-9), so new ids land at the end of a clustered index. The first eight bytes
/// stay random; the last eight hold a shared counter that starts at the current UTC ticks.
/// </summary>
public class SequentialGuidValueGenerator
{
    static long counter = DateTime.UtcNow.Ticks;

    /// <summary>A new sequential GUID.</summary>
    public static Guid Single()
    {
        Span<byte> bytes = stackalloc byte[16];
        Guid.NewGuid().TryWriteBytes(bytes);

        Span<byte> ticks = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(ticks, Interlocked.Increment(ref counter));

        // ticks[0..5] (most significant) go to bytes 10-15, ticks[6..7] to bytes 8-9.
        ticks[..6].CopyTo(bytes[10..]);
        ticks[6..].CopyTo(bytes[8..]);
        return new Guid(bytes);
    }

    /// <summary>A new sequential GUID as text ("D" format).</summary>
    public static string SingleString() => Single().ToString();
}
