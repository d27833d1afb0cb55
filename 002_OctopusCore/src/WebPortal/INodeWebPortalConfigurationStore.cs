/*
 * Reads node web settings: listen prefixes, forced SSL, an optional body size limit and request
 * logging.
 */
namespace Octopus.Core.WebPortal
{
    public interface INodeWebPortalConfigurationStore
    {
        string[] GetListenPrefixes();
        bool GetForceSSL();
        long? GetMaxRequestBodySizeInBytes();
        bool GetRequestLoggingEnabled();
    }
}
