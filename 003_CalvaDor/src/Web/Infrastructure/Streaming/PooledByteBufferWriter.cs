/*
 * Gives an IBufferWriter<byte> over an ArrayBuffer: callers ask for space with GetMemory or
 * GetSpan, write into it, then call Advance to commit those bytes, which WrittenMemory and
 * WrittenCount then expose. Reset drops the written bytes so the writer can be reused, and Dispose
 * releases the buffer.
 */
using System;
using System.Buffers;

namespace CalvaDor.Web.Infrastructure.Streaming
{
  internal sealed class PooledByteBufferWriter : IBufferWriter<byte>, IDisposable
  {
    const int MinimumBufferSize = 256;

    ArrayBuffer buffer = new(MinimumBufferSize, true);

    public void Advance(int count)
    {
      buffer.Commit(count);
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
      // Hints below 256, including the default 0, are raised to 256, so GetMemory(10) still asks
      // for 256 free bytes.
      buffer.EnsureAvailableSpace(Math.Max(sizeHint, MinimumBufferSize));
      return buffer.AvailableMemory;
    }

    public Span<byte> GetSpan(int sizeHint = 0)
    {
      buffer.EnsureAvailableSpace(Math.Max(sizeHint, MinimumBufferSize));
      return buffer.AvailableSpan;
    }

    public ReadOnlyMemory<byte> WrittenMemory => buffer.ActiveMemory;

    public int Capacity => buffer.Capacity;

    public int WrittenCount => buffer.ActiveLength;

    public void Reset()
    {
      buffer.Discard(buffer.ActiveLength);
    }

    public void Dispose()
    {
      buffer.Dispose();
    }
  }
}
