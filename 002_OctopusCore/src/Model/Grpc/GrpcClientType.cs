namespace Octopus.Core.Model.Grpc
{
    /// <summary>
    /// The kind of gRPC client a stored token belongs to; it decides which principal the client
    /// authenticates as.
    /// </summary>
    public enum GrpcClientType
    {
        KubernetesMonitor,
        ArgoCDGateway
    }
}
