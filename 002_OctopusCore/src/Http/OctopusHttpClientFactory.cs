/*
 * Outgoing HTTP helpers: header helpers attach Basic or Token authorization, factory extensions
 * add credentials and a timeout, and two factories each build one proxy-aware handler up front and
 * share it across every client. The general factory accepts gzip and deflate; the download factory
 * turns decompression off so bytes arrive as sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Orca;
using Octopus.Data.Model;

namespace Octopus.Core.Http
{
    public static class HttpRequestHeadersExtensionMethods
    {
        public static void AddAuthenticationHeader(this HttpRequestHeaders headers, NetworkCredential? credential)
        {
            // A credential without a user name sends no header, so its password alone is never
            // used.
            if (credential?.UserName == null)
            {
                return;
            }

            headers.Authorization = credential.CreateAuthenticationHeader();
        }

        public static void AddAuthenticationHeader(this HttpRequestHeaders headers, string? userName, string? password)
        {
            // A user name picks Basic even when the password is null, which encodes as "user:"
            // with an empty password.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                // Basic Auth
                var authData = System.Text.Encoding.ASCII.GetBytes(userName + ":" + password);
                headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authData));
                return;
            }

            // With no user name, a non-blank password alone goes out under the Token scheme; if
            // both are blank the headers stay unchanged.
            if (!string.IsNullOrWhiteSpace(password))
            {
                // Token Auth
                headers.Authorization = new AuthenticationHeaderValue("Token", password);
            }
        }

        public static bool HasFiles(this HttpRequest request)
        {
            try
            {
                // Reading Form parses the body; a body that fails to parse throws
                // InvalidDataException, which counts as no files.
                return request.Form.Files.Count > 0;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }

    public static class IOctopusHttpClientFactoryExtensionMethods
    {
        public static HttpClient CreateClient(this IOctopusHttpClientFactory clientFactory, string? userName, SensitiveString? password)
        {
            var client = clientFactory.CreateClient();
            // An empty user name skips auth entirely, so a lone password never reaches the Token
            // branch from here.
            if (string.IsNullOrEmpty(userName))
            {
                return client;
            }

            client.DefaultRequestHeaders.AddAuthenticationHeader(userName, password?.Value);

            return client;
        }

        public static HttpClient CreateClient(this IOctopusHttpClientFactory clientFactory, string? userName, SensitiveString? password, TimeSpan timeout)
        {
            var httpClient = CreateClient(clientFactory, userName, password);
            if (httpClient != null)
                httpClient.Timeout = timeout;

            return httpClient;
        }
    }

    public abstract class HttpClientFactoryBase
    {
        protected HttpClientFactoryBase(Func<HttpClientHandler> createHandler)
        {
            HttpClientHandler = createHandler();
        }

        public HttpClientHandler HttpClientHandler { get; }

        public HttpClient CreateClient()
        {
            // The handler is built once in the constructor; disposeHandler false keeps it usable
            // after any one client is disposed.
            return new HttpClient(HttpClientHandler, false)
            {
                DefaultRequestHeaders =
                {
                    UserAgent =
                    {
                        new ProductInfoHeaderValue("BraleLor-Server", Properties.OctopusApplication.InformationalVersion)
                    }
                }
            };
        }
    }

    public class OctopusHttpClientFactory : HttpClientFactoryBase, IOctopusHttpClientFactory, IOctopusProxyHttpClientFactory
    {
        public OctopusHttpClientFactory(HttpClientProxyConfiguration config) : base(() => new HttpClientHandler().UseProxyConfiguration(config).UseAutomaticDecompression(DecompressionMethods.GZip | DecompressionMethods.Deflate))
        {
        }
    }

    public class OctopusHttpFileDownloadClientFactory : HttpClientFactoryBase, IOctopusProxyHttpFileDownloadClientFactory
    {
        public OctopusHttpFileDownloadClientFactory(HttpClientProxyConfiguration config) : base(() => new HttpClientHandler().UseProxyConfiguration(config).UseAutomaticDecompression(DecompressionMethods.None))
        {
        }
    }
}
