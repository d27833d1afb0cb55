/*
 * Provides an HTTP client factory for file downloads whose handlers go through the Orca proxy with
 * automatic decompression turned off.
 */
using System.Net;
using Octopus.Core.Http;

namespace Octopus.Core.Orca
{
    public class OrcaProxyHttpFileDownloadClientFactory : HttpClientFactoryBase, IOctopusProxyHttpFileDownloadClientFactory
    {
        public OrcaProxyHttpFileDownloadClientFactory() : base(OrcaHttpClientHandlerFactory.Create(DecompressionMethods.None))
        {
        }
    }
}
