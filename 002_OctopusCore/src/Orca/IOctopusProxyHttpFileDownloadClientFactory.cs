/*
 * Exposes an HttpClientHandler alongside a factory method that creates HttpClient instances for
 * downloads.
 */
using System.Net.Http;

namespace Octopus.Core.Orca;

public interface IOctopusProxyHttpFileDownloadClientFactory
{
    HttpClientHandler HttpClientHandler { get; }
    HttpClient CreateClient();
}
