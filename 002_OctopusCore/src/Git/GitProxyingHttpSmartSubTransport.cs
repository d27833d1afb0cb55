using System.Net;
using System.Net.Http;

namespace Octopus.Core.Git
{
    /// <summary>
    /// The same smart HTTP transport, sending its requests through the process's default web proxy
    /// (the HTTP_PROXY / HTTPS_PROXY / NO_PROXY settings of its environment).
    /// </summary>
    public class GitProxyingHttpSmartSubTransport : GitHttpSmartSubTransport
    {
        protected override HttpClientHandler CreateHandler() => new()
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
    }
}
