/*
 * Builds factories for HttpClientHandler instances that send every request through OrcaWebProxy
 * and relax TLS certificate checks only for hosts that are configured to allow it. The caller
 * picks the decompression methods once, and each handler the returned function creates uses them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Http;

namespace Octopus.Core.Orca
{
    internal static class OrcaHttpClientHandlerFactory
    {
        public static Func<HttpClientHandler> Create(DecompressionMethods decompressionMethods)
        {
            // A function is returned rather than a handler, so every call makes a new handler with
            // its own OrcaWebProxy.
            return () =>
            {
                var handler = new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = new OrcaWebProxy()
                };

                // A certificate with no policy errors is always accepted; otherwise it is accepted
                // only when OrcaProxyFactory says this host both has a proxy and has a parseable
                // true ignore setting.
                handler.ServerCertificateCustomValidationCallback = (message, _, _, sslPolicyErrors) =>
                {
                    // Certificate errors are only ignored for proxied hosts that have explicitly opted in.
                    return sslPolicyErrors == SslPolicyErrors.None ||
                           message.RequestUri != null && OrcaProxyFactory.ShouldIgnoreCertificateValidationErrors(message.RequestUri.Host);
                };
                handler.UseAutomaticDecompression(decompressionMethods);
                return handler;
            };
        }
    }
}
