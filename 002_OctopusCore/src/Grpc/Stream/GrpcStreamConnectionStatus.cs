/*
 * Lists the lifecycle states a gRPC stream connection can be in.
 */
namespace Octopus.Core.Grpc.Stream
{
    public enum GrpcStreamConnectionStatus
    {
        Initialized,
        Active,
        Disposed
    }
}
