using System.Net.Http;

namespace Octopus.Core.Orca;

/// <summary>
/// Creates HTTP clients whose traffic goes through the server's outbound proxy.
/// </summary>
public interface IOctopusProxyHttpClientFactory : Octopus.Core.Http.IOctopusHttpClientFactory
{
    new HttpClient CreateClient();
}
