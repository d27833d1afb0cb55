/*
 * Lists, fetches and pages through Docker registry API resources over one shared HttpClient,
 * handling the registry's authentication challenge on the way. Every public call goes through
 * GetInternal, which first sends the request with Basic credentials if any are supplied. On a 401
 * it reads the WWW-Authenticate challenge, gets a bearer token or falls back to Basic, and retries
 * once. Paging follows the response's Link header through GetNextPageUrl. GetAll streams
 * repository names from the catalog, while GetAllPages returns each raw page body in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Octopus.Core.Http;
using Octopus.Core.Orca;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Packages.Docker
{
    public class DockerRegistryOAuthClient : IDockerRegistryOAuthClient
    {
        /// <summary>
        /// Captures the text between the angle brackets before "; rel=". For example, a header
        /// &lt;catalog path with last=foo&amp;n=100&gt;; rel="next" gives that path and query in
        /// the "link" group.
        /// </summary>
        static readonly Regex LinkRegex = new("\\<(?<link>.*)>;\\s*rel=", RegexOptions.Compiled);

        readonly ILogger logger;

        public DockerRegistryOAuthClient(IOctopusProxyHttpClientFactory clientFactory, ILogger logger)
        {
            this.logger = logger;
            // One client is created per instance and is shared by every request and token fetch
            // this class makes.
            Client = clientFactory.CreateClient();
        }

        public HttpClient Client { get; }

        /// <summary>
        /// Starts at the catalog endpoint with a page size of 100 and yields names page by page as
        /// they are parsed. The loop stops on an empty body, an empty or missing "repositories"
        /// array, or a response with no Link header.
        /// </summary>
        public async IAsyncEnumerable<string> GetAll(Uri url, ICredentials credentials, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            async Task<HttpResponseMessage> SendRequest(Uri uri)
            {
                HttpResponseMessage? response = null;
                try
                {
                    response = await GetInternal(uri, credentials, cancellationToken);
                }
                catch (Exception e)
                {
                    // Rethrows the unpacked exception with its original stack trace. Throw never
                    // returns, so the null-forgiving return below is reached only on success.
                    ExceptionDispatchInfo.Capture(e.UnpackFromContainers()).Throw();
                }

                return response!;
            }

            JToken ExtractRepositoryList(string content)
            {
                try
                {
                    var catalog = JObject.Parse(content);
                    return catalog.SelectToken("repositories")!;
                }
                catch (Exception)
                {
                    // Logs the raw body before rethrowing, so a non-JSON or unexpected registry
                    // reply can be diagnosed. The parse exception itself still reaches the caller.
                    logger.Information("Response from docker registry: {Content}", content);
                    throw;
                }
            }

            Uri? nextUrl = url.AddPath("_catalog?n=100");
            while (nextUrl != null)
            {
                string? content = null;
                var response = await SendRequest(nextUrl);

                content = await response.Content.ReadAsStringAsync(cancellationToken);

                if (content.IsNullOrEmpty())
                {
                    logger.Warning("Received empty content from docker registry {Url}", nextUrl.AbsoluteUri);
                    break;
                }

                var repositories = ExtractRepositoryList(content);

                if (repositories.IsNullOrEmpty())
                {
                    break;
                }

                // The whole page is materialised before yielding, so a conversion failure surfaces
                // before any name from this page is produced.
                var values = repositories.ToObject<List<string>>()!.ToArray();

                foreach (var value in values)
                {
                    yield return value;
                }

                // The next URL is resolved against this response's request URI, so relative Link
                // values stay on the same registry.
                nextUrl = GetNextPageUrl(response);
            }
        }

        public async Task<string> Get(Uri url, ICredentials credentials, CancellationToken cancellationToken)
        {
            using (var response = await GetInternal(url, credentials, cancellationToken))
                return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        public async Task<string> Get(Uri url,
                                      ICredentials credentials,
                                      Dictionary<string, IEnumerable<string>> additionalHeaders,
                                      CancellationToken cancellationToken)
        {
            using var response = await GetInternal(url, credentials, cancellationToken, additionalHeaders);

            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        /// <summary>
        /// The pipeline has fixed steps: send, handle a 401 once, map a 404, then throw on any
        /// other non-success status. The response is returned undisposed and callers own it. Only
        /// the request message is disposed here.
        /// </summary>
        async Task<HttpResponseMessage> GetInternal(Uri url, ICredentials credentials, CancellationToken cancellationToken, Dictionary<string, IEnumerable<string>>? additionalHeaders = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            try
            {
                AppendHeadersIfRequired(additionalHeaders, request);

                // The credential may be null. Both checks use the null-conditional operator, so in
                // that case no Authorization header is added.
                var credential = credentials.GetCredential(url, "Basic");

                if (!string.IsNullOrWhiteSpace(credential?.UserName) ||
                    !string.IsNullOrWhiteSpace(credential?.Password))
                {
                    request.Headers.AddAuthenticationHeader(credential);
                }

                var response = await Client.SendAsync(request, cancellationToken);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Get OAuth Token
                    var requestToken = await GetAuthRequestHeader(response, credential!, cancellationToken);

                    // A fresh request is built because an HttpRequestMessage cannot be sent twice
                    // by HttpClient. The extra headers must therefore be appended again.
                    request = new HttpRequestMessage(HttpMethod.Get, url);
                    AppendHeadersIfRequired(additionalHeaders, request);

                    request.Headers.Authorization = requestToken;
                    response = await Client.SendAsync(request, cancellationToken);

                    // Only one retry is attempted. A second 401 means the token or Basic header
                    // was rejected.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new DockerOAuthException($"Authorization to `{url}` failed.", response);
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);

                    // If this call returns without throwing, the non-success check below still
                    // throws for the 404.
                    DockerRegistrySearchNotSupportedException.NotFound(request.RequestUri!.ToString(), content);
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Example message: failed with NotFound:Not Found. The response body is
                    // appended when it is not blank.
                    var errorMessage = $"Request to Docker registry located at `{url}` failed with {response.StatusCode}:{response.ReasonPhrase}.";
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!string.IsNullOrWhiteSpace(content))
                        errorMessage += " " + content;

                    throw new DockerOAuthException(errorMessage, response);
                }

                return response;
            }
            finally
            {
                request.Dispose();
            }
        }

        static void AppendHeadersIfRequired(Dictionary<string, IEnumerable<string>>? additionalHeaders, HttpRequestMessage request)
        {
            if (additionalHeaders != null && additionalHeaders.Any())
            {
                foreach (var header in additionalHeaders)
                {
                    // Headers.Add validates names and values, so content headers or malformed
                    // values passed here throw when the request is built.
                    request.Headers.Add(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// Unlike GetAll, this starts at the URL exactly as given and keeps each page body
        /// unparsed. Result order matches the Link chain.
        /// </summary>
        public async Task<IList<string>> GetAllPages(Uri url, ICredentials credentials, CancellationToken cancellationToken)
        {
            var result = new List<string>();
            Uri? nextPageUrl = url;
            while (nextPageUrl != null)
            {
                using var pageResponse = await GetInternal(nextPageUrl, credentials, cancellationToken);
                result.Add(await pageResponse.Content.ReadAsStringAsync(cancellationToken));
                nextPageUrl = GetNextPageUrl(pageResponse);
            }

            return result;
        }

        static Uri? GetNextPageUrl(HttpResponseMessage response)
        {
            // Only the first Link header value is used. A missing header ends paging by returning
            // null.
            response.Headers.TryGetValues("Link", out var nextHeaders);
            var nextHeader = nextHeaders?.FirstOrDefault();
            if (nextHeader == null)
                return null;

            var matches = LinkRegex.Match(nextHeader);
            var nextLink = matches.Groups["link"].Value;

            // Relative links are combined with the original request URI. For example, a
            // path-and-query link keeps that request's scheme and host. Absolute links are used as
            // they are. Anything else, including an empty match, throws with the raw header in the
            // message.
            return Uri.TryCreate(nextLink, UriKind.Relative, out var relativeLink)
                       ? new Uri(response.RequestMessage!.RequestUri!, relativeLink)
                       : Uri.TryCreate(nextLink, UriKind.Absolute, out var absoluteLink)
                           ? absoluteLink
                           : throw new DockerOAuthException("Unable to parse Link header from Docker API call as url: " + nextHeader);
        }

        /// <summary>
        /// Calls the token endpoint with the caller's credential as a Basic header. The request is
        /// disposed as soon as it is sent, and the response in the finally block. Any non-success
        /// status falls through to the exception after cleanup.
        /// </summary>
        async Task<string> RetrieveAuthenticationToken(string authUrl, NetworkCredential credential, CancellationToken cancellationToken)
        {
            HttpResponseMessage? response = null;
            try
            {
                using (var msg = new HttpRequestMessage(HttpMethod.Get, authUrl))
                {
                    msg.Headers.AddAuthenticationHeader(credential);
                    response = await Client.SendAsync(msg, cancellationToken);
                }
                if (response.IsSuccessStatusCode)
                    return await ExtractTokenFromResponse(response, cancellationToken);
            }
            finally
            {
                response?.Dispose();
            }
            throw new DockerOAuthException("Unable to retrieve authentication token required to perform operation.");
        }

        /// <summary>
        /// A Bearer challenge takes priority: the token service is called and its token is wrapped
        /// as a Bearer header. A Basic-only challenge just reuses the same credential. Any other
        /// scheme throws.
        /// </summary>
        async Task<AuthenticationHeaderValue> GetAuthRequestHeader(HttpResponseMessage response, NetworkCredential credential, CancellationToken cancellationToken)
        {
            var auth = response.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme == "Bearer");
            if (auth != null)
            {
                var oAuthServiceUrl = GetOAuthServiceUrl(auth);
                var token = await RetrieveAuthenticationToken(oAuthServiceUrl, credential, cancellationToken);
                return new AuthenticationHeaderValue("Bearer", token);
            }

            if (response.Headers.WwwAuthenticate.Any(a => a.Scheme == "Basic"))
            {
                return credential.CreateAuthenticationHeader();
            }

            throw new DockerOAuthException($"Unknown Authentication scheme for Uri `{response.RequestMessage!.RequestUri}`");
        }

        static string GetOAuthServiceUrl(AuthenticationHeaderValue auth)
        {
            // Splits the challenge parameters on commas that sit outside double quotes, so quoted
            // values such as scopes with commas stay whole. Each key is the text before the first
            // '=' and each value is the rest with quotes trimmed. An entry without '=', a repeated
            // key, or a missing "realm" makes this throw.
            var errorResponse = Regex.Split(auth.Parameter!, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                .ToDictionary(x => x.Substring(0, x.IndexOf('=')),
                              y => y.Substring(y.IndexOf('=') + 1, y.Length - y.IndexOf('=') - 1).Trim('"'));

            // The realm, which may already carry its own query, becomes the base address. Its
            // query is then replaced wholesale below.
            var builder = new UriBuilder(errorResponse["realm"]);

            // `ToString()` was changing the URL path when it had a query string. This uses the parsed up errorResponse, with a different base to build a new url and the query string.
            // So long as the URL is parsed individually the path should not change. Encoding the OAuth URL in a URI appears to cause a double Url Encoding of the querystring, breaking the request.
            var queryValues = new Dictionary<string, string>();
            if (errorResponse.TryGetValue("service", out var serviceValue))
            {
                // Values are URL-encoded once here and joined by hand, and the builder does not
                // encode them again.
                queryValues.Add("service", HttpUtility.UrlEncode(serviceValue));
            }

            if (errorResponse.TryGetValue("scope", out var scopeValue))
            {
                // Fix for docker images missing library portion.
                // https://github.com/docker/distribution/issues/1320
                // https://github.com/moby/moby/issues/20233

                // check for url and scope.
                if (errorResponse["realm"].Contains("auth.docker.io") && scopeValue.Contains("registry:catalog:*"))
                    queryValues.Add("scope", HttpUtility.UrlEncode("registry:*"));
                else
                {
                    // Other scopes are passed through encoded. For example, a scope with ':' and
                    // '/' is sent with those characters percent-encoded.
                    queryValues.Add("scope", HttpUtility.UrlEncode(scopeValue));
                }
            }

            // With neither service nor scope present, the query is just "?". UriBuilder drops that
            // leading '?' when it sets the query.
            builder.Query = "?" + string.Join("&", queryValues.Select(kvp => kvp.Key + "=" + kvp.Value).ToArray());
            return builder.ToString();
        }

        static async Task<string> ExtractTokenFromResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var responseObj = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Only a string "token" field is read. A missing field gives null and leads to the
            // exception below, and a non-JSON body makes the parse above throw instead.
            var token = (string?)responseObj.SelectToken("token");
            if (token != null)
                return token;

            throw new DockerOAuthException("Unable to retrieve authentication token required to perform operation.");
        }
    }
}
