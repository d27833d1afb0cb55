/*
 * Adds a setter for each of the four settings the read-only node store exposes.
 */
namespace Octopus.Core.WebPortal
{
    public interface IWritableNodeWebPortalConfigurationStore : INodeWebPortalConfigurationStore
    {
        void SetListenPrefixes(string[] listenPrefixes);
        void SetForceSSL(bool forceSSL);
        void SetMaxRequestBodySizeInBytes(long? maxRequestBodySizeInBytes);
        void SetRequestLoggingEnabled(bool requestLoggingEnabled);
    }
}
