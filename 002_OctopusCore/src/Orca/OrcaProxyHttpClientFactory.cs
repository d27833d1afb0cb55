/*
 * Provides an HTTP client factory whose handlers go through the Orca proxy and accept GZip or
 * Deflate compressed responses.
 */
using System.Net;
using Octopus.Core.Http;

namespace Octopus.Core.Orca
{
    public class OrcaProxyHttpClientFactory : HttpClientFactoryBase, IOctopusProxyHttpClientFactory
    {
        public OrcaProxyHttpClientFactory() : base(OrcaHttpClientHandlerFactory.Create(DecompressionMethods.GZip | DecompressionMethods.Deflate))
        {
        }
    }
}
