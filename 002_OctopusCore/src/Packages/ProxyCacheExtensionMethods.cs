using System.Net;
using System.Net.Http;
using NuGet.Configuration;

namespace Octopus.Core.Packages;

/// <summary>
/// NuGet's proxy cache gives a proxy only when NuGet's own settings name one; otherwise its handlers use
/// the process-wide default proxy. Overriding that default therefore sets the proxy for all NuGet traffic.
/// </summary>
public static class ProxyCacheExtensionMethods
{
    public static void SetOverrideProxySettings(this ProxyCache proxyCache, IWebProxy? proxy, ICredentials? defaultProxyCredentials)
    {
        if (proxy != null)
        {
            HttpClient.DefaultProxy = proxy;
        }
        else if (defaultProxyCredentials != null)
        {
            HttpClient.DefaultProxy.Credentials = defaultProxyCredentials;
        }
    }
}
