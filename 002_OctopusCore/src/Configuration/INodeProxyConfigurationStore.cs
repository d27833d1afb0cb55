/*
 * Read-only contract for the proxy host, port, credentials and default-proxy flag.
 */
namespace Octopus.Core.Configuration
{
    public interface INodeProxyConfigurationStore
    {
        string GetProxyHost();
        string GetProxyPort();
        string GetProxyUsername();
        string GetProxyPassword();
        bool GetUseDefaultProxy();
    }
}
