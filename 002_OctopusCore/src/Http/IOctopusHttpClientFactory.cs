/*
 * Creates HttpClient instances and exposes an HttpClientHandler.
 */
using System.Net.Http;

namespace Octopus.Core.Http
{
    public interface IOctopusHttpClientFactory
    {
        HttpClient CreateClient();

        HttpClientHandler HttpClientHandler { get; }
    }
}
