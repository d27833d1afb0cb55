/*
 * Performs GET requests against a Docker registry v2 API and returns the response bodies as
 * strings, following Link headers to collect paged results. Each request is sent first with any
 * Basic credential from the feed; on a 401 the WWW-Authenticate challenge decides the single
 * retry: a Bearer challenge causes a password-grant token request to the challenge's realm, while
 * a Basic challenge reuses the credential. Every request and token call goes through the one
 * HttpClient created in the constructor. A 404 body is handed to
 * DockerRegistrySearchNotSupportedException.NotFound, and any other non-success status becomes a
 * DockerOAuthException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Http;
using Octopus.Core.Orca;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Packages.Docker
{
    public class DockerHubRegistryV2ApiClient : IDockerHubRegistryOAuthClient
    {
        public DockerHubRegistryV2ApiClient(IOctopusProxyHttpClientFactory clientFactory)
        {
            // Created once per instance from the proxy-aware factory and shared by page requests,
            // retries and token requests alike.
            Client = clientFactory.CreateClient();
        }

        public HttpClient Client { get; }


        /// <summary>
        /// This is not an iterator method, so the exception is raised as soon as it is called,
        /// before any enumeration starts.
        /// </summary>
        public IAsyncEnumerable<string> GetAll(Uri url,
                                               ICredentials credentials,
                                               CancellationToken cancellationToken)
        {
            // DockerHub doesn't have a catalog endpoint, but v1 does
            // https://docs.docker.com/docker-hub/api/latest/#operation/ListRepositoriesByNamespace
            throw new DockerRegistrySearchNotSupportedException("The DockerHub OAuthClient does not support this method. This should not be called");
        }


        public async Task<string> Get(Uri url,
                                      ICredentials credentials,
                                      CancellationToken cancellationToken)
        {
            // GetInternal hands back only successful responses, so the body read here is never an
            // error payload; the using disposes the response once the string is read.
            using var response = await GetInternal(url, credentials, cancellationToken);
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        public async Task<string> Get(Uri url,
                                      ICredentials credentials,
                                      Dictionary<string, IEnumerable<string>> additionalHeaders,
                                      CancellationToken cancellationToken)
        {
            // The extra headers, such as an Accept list, are applied to both the first attempt and
            // the authenticated retry.
            using var response = await GetInternal(url, credentials, cancellationToken, additionalHeaders);
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the successful response undisposed, so the caller owns it and must dispose it,
        /// as both Get overloads and GetAllPages do with using.
        /// </summary>
        private async Task<HttpResponseMessage> GetInternal(Uri url,
                                                            ICredentials credentials,
                                                            CancellationToken cancellationToken,
                                                            Dictionary<string, IEnumerable<string>> additionalHeaders = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            try
            {
                AppendHeadersIfRequired(additionalHeaders, request);

                // Looks the credential up under the Basic scheme for this exact URL; the result
                // may be null, which the checks below tolerate.
                var networkCredential = credentials.GetCredential(url, "Basic");

                // A header is attached when either the username or the password is non-blank; with
                // neither, the first attempt goes out anonymously and relies on the 401 challenge.
                if (!string.IsNullOrWhiteSpace(networkCredential?.UserName)
                    || !string.IsNullOrWhiteSpace(networkCredential?.Password))
                    request.Headers.AddAuthenticationHeader(networkCredential);

                var response = await Client.SendAsync(request, cancellationToken);
                // A 401 is treated as a challenge: its WWW-Authenticate header is used to build
                // the Authorization value for one retry.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var authHeaderValue = await GetAuthRequestHeader(response, networkCredential, cancellationToken);

                    // A fresh message is needed because HttpClient will not send the same
                    // HttpRequestMessage twice, and its headers start empty, so the extra headers
                    // are added again.
                    request = new HttpRequestMessage(HttpMethod.Get, url);
                    AppendHeadersIfRequired(additionalHeaders, request);
                    request.Headers.Authorization = authHeaderValue;
                    response = await Client.SendAsync(request, cancellationToken);
                    // Only one retry is made; a second 401 ends the call with the response
                    // attached to the exception.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new DockerOAuthException($"Authorization to `{url}` failed.", response);
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // The 404 body is read so the registry's JSON error can be passed along with
                    // the requested URI.
                    var json = await response.Content.ReadAsStringAsync(cancellationToken);
                    DockerRegistrySearchNotSupportedException.NotFound(request.RequestUri.ToString(), json);
                }

                if (!response.IsSuccessStatusCode)
                {
                    // For example a 500 gives "failed with InternalServerError:Internal Server
                    // Error." followed by the body text when the body is not blank.
                    var errorMessage = $"Request to Docker registry located at `{url}` failed with {response.StatusCode}:{response.ReasonPhrase}.";
                    var resultJson = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!string.IsNullOrWhiteSpace(resultJson))
                    {
                        errorMessage = errorMessage + " " + resultJson;
                    }
                    throw new DockerOAuthException(errorMessage, response);
                }
                return response;
            }
            finally
            {
                // Disposes the request message only; the returned response remains usable by the
                // caller.
                request.Dispose();
            }
        }

        private static void AppendHeadersIfRequired(Dictionary<string, IEnumerable<string>> additionalHeaders,
                                                    HttpRequestMessage request)
        {
            // A null or empty dictionary adds nothing; each entry is added as one header with all
            // of its values.
            if (additionalHeaders != null && additionalHeaders.Any())
                foreach (var kvp in additionalHeaders)
                    request.Headers.Add(kvp.Key, kvp.Value);
        }


        public async Task<IList<string>> GetAllPages(Uri url,
                                                     ICredentials credentials,
                                                     CancellationToken cancellationToken)
        {
            // The first URL is always requested, so the list holds at least one page body when no
            // exception is thrown.
            var result = new List<string>();
            Uri nextPageUrl = url;

            while (nextPageUrl != null)
            {
                using var pageResponse = await GetInternal(nextPageUrl, credentials, cancellationToken);
                // The body is read before the using disposes this page's response at the end of
                // the iteration.
                result.Add(await pageResponse.Content.ReadAsStringAsync(cancellationToken));

                // The next URL is taken from this response's headers while it is still alive; a
                // null result ends the loop.
                nextPageUrl = GetNextPageUrl(pageResponse);
            }

            return result;
        }

        /// <summary>
        /// Captures what lies between the angle brackets, e.g.
        /// `&lt;/v2/library/nginx/tags/list?last=1.25&amp;n=50&gt;; rel="next"` gives
        /// `/v2/library/nginx/tags/list?last=1.25&amp;n=50`.
        /// </summary>
        private static readonly Regex LinkRegex = new(@"\<(?<link>.*)>;\s*rel=", RegexOptions.Compiled);

        private static Uri GetNextPageUrl(HttpResponseMessage response)
        {
            // The return value is ignored; when the header is missing, links stays null and the
            // null-conditional below yields null.
            response.Headers.TryGetValues("Link", out var links);
            var linkHeader = links?.FirstOrDefault();

            //When there is no next page to request, the Link header will not be present in the response
            if (linkHeader == null)
                return null;
            // Relative parsing is tried first because a full URI fails a relative parse and falls
            // through to the absolute check.
            var linkText = LinkRegex.Match(linkHeader).Groups["link"].Value;

            // The docker max registry seems to return a relative path (e.g "/v2/base/man.../list?last=...")
            // whereas the oss registry returns the full URi (e.g https://registry-1.docker.io/v2/base/man.../list?last=...)
            // Calling this seems to be a good way to ensure we're consistently using the full uri for requests
            if (Uri.TryCreate(linkText, UriKind.Relative, out var relativeUri))
            {
                return new Uri(response.RequestMessage.RequestUri, relativeUri);
            }

            if (Uri.TryCreate(linkText, UriKind.Absolute, out var absoluteUri))
            {
                return absoluteUri;
            }

            // Reached only when the captured text parses as neither a relative nor an absolute
            // URI.
            throw new DockerOAuthException("Unable to parse Link header from Docker API call as url: " + linkHeader);
        }

        private async Task<string> RetrieveAuthenticationToken(string authUrl,
                                                               Dictionary<string, string> requestValues,
                                                               CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            try
            {
                using (var msg = new HttpRequestMessage(HttpMethod.Post, authUrl))
                {
                    // The request values are sent as an application/x-www-form-urlencoded POST
                    // body.
                    msg.Content = new FormUrlEncodedContent(requestValues);
                    // The request message is disposed once sent; the response is kept and is
                    // disposed in the finally block.
                    response = await Client.SendAsync(msg, cancellationToken);
                }
                if (response.IsSuccessStatusCode)
                {
                    // The token is awaited inside the try, so the body is fully read before the
                    // finally block disposes the response.
                    return await ExtractTokenFromResponse(response, cancellationToken);
                }
            }
            finally
            {
                response?.Dispose();
            }

            // A non-success token response gets here after it has been disposed, so the exception
            // carries no response.
            throw new DockerOAuthException("Unable to retrieve authentication token required to perform operation.");
        }

        private async Task<AuthenticationHeaderValue> GetAuthRequestHeader(HttpResponseMessage response,
                                                                           NetworkCredential credential,
                                                                           CancellationToken cancellationToken)
        {
            // Bearer takes priority: when the challenge offers both Bearer and Basic, the token
            // flow is used.
            var wwwAuthenticateHeader = response.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme == "Bearer");
            if (wwwAuthenticateHeader != null)
            {
                // The password grant needs both values, so a missing username or password fails
                // here before any token request is sent.
                if (string.IsNullOrEmpty(credential?.UserName) || string.IsNullOrEmpty(credential?.Password))
                {
                    throw new DockerOAuthException("DockerHub now requires authentication for certain operations, including retrieving and listing tags. Please update your Feed with a DockerHub username and password.");
                }

                var (authenticationUrl, oAuthRequestValues) = GetOAuthRequestDetails(wwwAuthenticateHeader, credential);
                var authorization = await RetrieveAuthenticationToken(authenticationUrl, oAuthRequestValues, cancellationToken);
                // The access token returned by the realm becomes the Bearer value for the retried
                // request.
                return new AuthenticationHeaderValue("Bearer", authorization);
            }

            // With no Bearer challenge but a Basic one, the feed credential itself is turned into
            // the Authorization header.
            if (response.Headers.WwwAuthenticate.Any(a => a.Scheme == "Basic"))
            {
                return credential.CreateAuthenticationHeader();
            }

            // Any other scheme, or no challenge at all, cannot be answered, so the retry is
            // abandoned.
            throw new DockerOAuthException($"Unknown Authentication scheme for Uri `{response.RequestMessage.RequestUri}`");
        }

        private static (string authenticationUrl, Dictionary<string, string> oAuthRequestValues) GetOAuthRequestDetails(
                AuthenticationHeaderValue wwwAuthenticateHeader,
                NetworkCredential feedCredential)
        {
            var authenticationHeaderValues =
                Regex.Split(wwwAuthenticateHeader.Parameter, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").ToDictionary(x => x.Substring(0, x.IndexOf('=')),
                        y => y.Substring(y.IndexOf('=') + 1, y.Length - y.IndexOf('=') - 1).Trim('\"'));

            // realm is read with the indexer, so a challenge without it throws
            // KeyNotFoundException instead of a DockerOAuthException.
            var url = authenticationHeaderValues["realm"];

            if (!authenticationHeaderValues.TryGetValue("service", out var service))
            {
                throw new DockerOAuthException("Expected WWW-Authenticate header value 'service' was not present");
            }

            if (!authenticationHeaderValues.TryGetValue("scope", out var scope))
            {
                throw new DockerOAuthException("Expected WWW-Authenticate header value 'scope' was not present");
            }

            // A password grant: the realm exchanges the feed's username and password for a token
            // scoped to the challenged service and scope.
            var oAuthRequestValues = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["service"] = service,
                ["scope"] = scope,
                ["client_id"] = "OctopusDeploy",
                ["username"] = feedCredential.UserName,
                ["password"] = feedCredential.Password
            };

            return (url, oAuthRequestValues);

        }

        private static async Task<string> ExtractTokenFromResponse(HttpResponseMessage response,
                                                                  CancellationToken cancellationToken)
        {
            // A response body without access_token yields null here and falls through to the
            // exception below.
            var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken))
                                       .SelectToken("access_token");
            if (token != null)
            {
                return token;
            }

            throw new DockerOAuthException("Unable to retrieve authentication token required to perform operation.");
        }
    }
}
