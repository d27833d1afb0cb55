/*
 * Writable communications settings. Each setter returns a bool, and the connection string has no
 * setter here.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableCommunicationsConfiguration : ICommunicationsConfiguration
    {
        bool SetServicesPort(int port);

        bool SetGrpcServicesPort(int port);

        bool SetGrpcServicesInsecureListener(bool enabled);

        bool SetWebSocketPrefix(string prefix);
    }
}
