/*
 * Read-only communication settings: the services and gRPC ports, an insecure gRPC listener flag, a
 * nullable web socket prefix and a nullable connection string.
 */
namespace Octopus.Core.Configuration
{
    public interface ICommunicationsConfiguration
    {
        int ServicesPort { get; }
        int GrpcServicesPort { get; }
        bool GrpcServicesInsecureListener { get; }
        string? WebSocketPrefix { get; }

        string? RedisPRQConnectionString { get; }
    }
}
