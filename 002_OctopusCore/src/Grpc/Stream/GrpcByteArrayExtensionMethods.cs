/*
 * Parses protobuf bytes into a new T by merging them into an empty instance.
 */
using Google.Protobuf;

namespace Octopus.Core.Grpc.Stream;

public static class GrpcByteArrayExtensionMethods
{
    public static T Deserialize<T>(this byte[] payload) where T : IMessage, new()
    {
        var message = new T();
        message.MergeFrom(payload);
        return message;
    }
}
