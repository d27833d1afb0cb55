using System.IO;
using Halibut.Queue.MessageStreamWrapping;
using ZstdSharp;

namespace CalvaDor.Communications.Tentacle.Redis;

/// <summary>
/// Messages are Zstd-compressed at level 1 to favour speed over size.
/// </summary>
public class RedisMessageCompressor : IMessageStreamWrapper
{
    public Stream WrapMessageSerialisationStream(Stream stream)
    {
        // The default compression level for ZStd is 3.
        // 1 should mean we get slightly larger payloads bytes, but the compression should be faster
        return new CompressionStream(stream, 1, leaveOpen: true);
    }

    public Stream WrapMessageDeserialisationStream(Stream stream)
    {
        return new DecompressionStream(stream, leaveOpen: true);
    }
}
