/*
 * Reads tags, releases and repository search results from a GitHub-style REST API at a
 * configurable base address, and opens zip downloads of tagged source. Tag lookups page lazily
 * through the tags listing, turn each tag name into a version, and stop at the first one equal to
 * the requested version. The matched tag's own name or zipball_url then drives a follow-up
 * request. Every request except the zip download goes through TryPerformRequest, which adds
 * credentials and the Accept header, retries thrown failures, parses the body as JSON and turns
 * rate-limit, authentication and validation replies into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Http;
using Octopus.Core.Util;
using Octopus.Data.Model;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Versioning;
using Polly;
using Polly.Retry;
using System.Web;
using Serilog;
using Version = System.Version;

namespace Octopus.Core.Packages.GitHub
{
    public class GitHubEndpointProxy
    {
        /// <summary>
        /// Held with a trailing slash so that PrependBaseUri can join it to relative paths by plain
        /// concatenation.
        /// </summary>
        readonly string? baseEndpoint;
        readonly string username;
        readonly SensitiveString password;
        /// <summary>
        /// Passed to Polly as the retry count, so the default of 1 allows one retry after the first
        /// attempt, two sends in all.
        /// </summary>
        readonly int requestAttempt;
        /// <summary>
        /// Fixed wait in seconds before each retry; it does not grow between attempts.
        /// </summary>
        readonly int requestBackoff;
        readonly HttpClient client;

        public GitHubEndpointProxy(HttpClient httpClient, string baseEndpoint, string username, SensitiveString password, int requestAttempt = 1, int requestBackoff = 0)
        {
            // For example, "host/api" becomes "host/api/", while "host/api/ " is trimmed first and
            // stays "host/api/".
            this.baseEndpoint = baseEndpoint?.Trim().Map(EnsureTrailingSlash);
            this.username = username;
            this.password = password;
            this.requestAttempt = requestAttempt;
            this.requestBackoff = requestBackoff;
            client = httpClient;
        }

        static string? EnsureTrailingSlash(string? value)
        {
            if(value is null)
            {
                return null;
            }
            return value.EndsWith("/") ? value : value + "/";
        }

        public async Task<JToken?> GetReleaseByVersionTag(string owner, string repository, IVersion version, CancellationToken cancellationToken)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.GetReleaseByVersionTag", ActivityKind.Internal);
            // Tags are fetched 30 per page and paging stops as soon as a parsed version matches,
            // so a recent tag usually costs one request.
            var match = await PageTagRequestsAsToken(owner, repository, cancellationToken, 30).FirstOrDefaultAsync(v => v.Version.Equals(version), cancellationToken);
            if (match == null) return null;

            // Uses the tag's real name rather than the version, because the name may carry a "v"
            // prefix that TryParseVersion stripped.
            var releasesUrl =
                PrependBaseUri("repos/{owner}/{repository}/releases/tags/{tag}")
                    .Resolve(new { owner, repository, tag = (string)match.Token["name"] });
            
            var (statusCode, result) = await TryPerformRequest(releasesUrl, cancellationToken);
            if (statusCode == HttpStatusCode.OK) return result;
            // A tag without a release is not an error here; callers get null. TryPerformRequest
            // may already have thrown for 401, 422, exhausted rate limits or a 404 with a non-JSON
            // body.
            if (statusCode == HttpStatusCode.NotFound) return null;
            throw new Exception($"Error trying to check release information for tag {version.OriginalString}: {statusCode}");
        }

        public async Task<JToken?> GetTagByVersionTag(string owner, string repository, IVersion version, CancellationToken cancellationToken)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.GetTagByVersionTag", ActivityKind.Internal);
            
            // Unlike GetReleaseByVersionTag, a missing tag is an error here rather than a null
            // result.
            var match = await PageTagRequestsAsToken(owner, repository, cancellationToken, 30)
                .FirstOrDefaultAsync(v => v.Version.Equals(version), cancellationToken);

            if (match == null)
            {
                throw new Exception($"Unable to find tag named {version}. Either it does not exist or you do not have GitHub permissions");
            }

            var tagUrl =
                PrependBaseUri("repos/{owner}/{repository}/git/refs/tags/{tag}")
                    .Resolve(new { owner, repository, tag = (string)match.Token["name"] });
            
            var (statusCode, result) = await TryPerformRequest(tagUrl, cancellationToken);
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                    return result;
                case HttpStatusCode.NotFound:
                    throw new Exception($"Unable to find tag named {version}. Either it does not exist or you do not have GitHub permissions");
                default:
                    throw new Exception($"Error trying to load information for tag {version.OriginalString}: {statusCode}");
            }
        }

        public async Task<HttpResponseMessage> GetZipDownloadResponseMessage(string owner, string repository, IVersion version, CancellationToken cancellationToken)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.GetZipDownloadResponseMessage", ActivityKind.Internal);
            var match = await PageTagRequestsAsToken(owner, repository, cancellationToken, 30).FirstOrDefaultAsync(v => v.Version.Equals(version), cancellationToken);
            if (match == null)
            {
                throw new Exception($"Unable to find tag with the version {version}");
            }

            // The download address comes from the tags listing itself, so no extra lookup request
            // is needed.
            var downloadUrl = (string)match.Token["zipball_url"]!;
            
            using var msg = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            ApplyAuthorization(msg);
            ApplyAccept(msg);

            // ResponseHeadersRead returns once headers arrive, leaving the body to be streamed;
            // the caller owns and must dispose the response. This send has no retry policy and no
            // status check, so callers must inspect the status code themselves.
            return await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }

        public IAsyncEnumerable<JToken> PageReleaseRequests(string owner, string repo, CancellationToken cancellationToken)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.PageReleaseRequests", ActivityKind.Internal);
            // Owner and repo are URL-encoded into the string, and the doubled braces survive
            // interpolation as {page} and {take} placeholders for Resolve to fill on each page.
            var template = PrependBaseUri($"repos/{HttpUtility.UrlEncode(owner)}/{HttpUtility.UrlEncode(repo)}/releases?page={{page}}&per_page={{take}}");
            return PageJArrayRequests<JToken>(template, cancellationToken, v => v, 100);
        }

        public IAsyncEnumerable<VersionToken> PageTagRequestsAsToken(string owner, string repo, CancellationToken cancellationToken, int pageSize = 100)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.PageTagRequestsAsToken", ActivityKind.Internal);
            
            var url = PrependBaseUri($"repos/{HttpUtility.UrlEncode(owner)}/{HttpUtility.UrlEncode(repo)}/tags?page={{page}}&per_page={{take}}");
            
            return PageJArrayRequests<VersionToken>(url, cancellationToken, token =>
            {
                var name = (string)token["name"]!;
                var version = TryParseVersion(name);
                // Tags whose names do not parse as versions yield null, which PageJArrayRequests
                // drops, so callers only ever see versioned tags.
                return version != null ? new VersionToken(token, version) : null!;
            }, pageSize);
        }

        string PrependBaseUri(string path) => baseEndpoint + path;

        AsyncRetryPolicy<T> GenerateRetryPolicyAsync<T>() => Policy<T>
            .Handle<Exception>()
            .WaitAndRetryAsync(requestAttempt,
                i => TimeSpan.FromSeconds(requestBackoff));

        /// <summary>
        /// Lazy pager: each page is requested only when the consumer enumerates past the previous
        /// one, so an early stop such as FirstOrDefaultAsync avoids further requests.
        /// </summary>
        async IAsyncEnumerable<T> PageJArrayRequests<T>(string template, [EnumeratorCancellation] CancellationToken cancellationToken, Func<JToken, T?> yieldFunc, int pageSize = 100)
        {
            var take = pageSize;
            var page = 1;
            while (true)
            {
                // Counts raw array items, including those the mapper drops, so filtering cannot
                // end paging early.
                var skip = 0;
                var url = template.Resolve(new { page = page++, take });
                var (statusCode, result) = await TryPerformRequest(url, cancellationToken);
                
                // A 404 here has a JSON body; a 404 without one has already thrown
                // InvalidGithubEndpointException inside TryPerformRequest.
                if(statusCode == HttpStatusCode.NotFound) throw new Exception("Unable to find details for this package. Either it does not exist or you do not have appropriate GitHub permissions.");

                // Any other reply that is not a JSON array, such as an error object, ends paging
                // with an exception.
                if (result is not JArray countArray) throw new Exception($"GitHub returned an invalid result: {result}");

                foreach (var item in countArray)
                {
                    skip++;
                    var value = yieldFunc(item);
                    if (value is not null)
                    {
                        yield return value;
                    }
                }

                // A short page means the listing is exhausted. With 130 tags and pageSize 100,
                // page 1 holds 100 and continues, and page 2 holds 30 and stops. With exactly 100
                // tags, a third request returns 0 items and then stops.
                if (skip < take) break;
            }
        }

        Octopus.Versioning.IVersion? TryParseVersion(string? input)
        {
            if(input == null) {
                return null;
            }

            // Accepts both "v1.2.3" and "V1.2.3" by parsing "1.2.3"; names without the prefix are
            // parsed unchanged.
            if (input[0].Equals('v') || input[0].Equals('V'))
            {
                input = input.Substring(1);
            }

            return Octopus.Versioning.VersionFactory.TryCreateVersion(input);
        }

        public async Task<(HttpStatusCode StatusCode, JToken? Result)> TryPerformRequest(string url, CancellationToken cancellationToken)
        {
            // Only exceptions trigger a retry; a completed response with an error status is
            // returned at once and handled below.
            using var response = await GenerateRetryPolicyAsync<HttpResponseMessage>()
                .ExecuteAsync(async retryCancellationToken =>
                {
                    // A fresh request message is built on each attempt, because HttpClient refuses
                    // to send the same HttpRequestMessage twice.
                    using var msg = new HttpRequestMessage(HttpMethod.Get, url); 
                    ApplyAuthorization(msg);
                    ApplyAccept(msg);
                    return await client.SendAsync(msg, retryCancellationToken);
                },
                cancellationToken);

            JToken? result;
            try
            {
                // The body is parsed whatever the status code, so error replies can supply
                // messages below; a body that is not JSON leaves result null.
                var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var reader = new JsonTextReader(new StreamReader(stream));
                // Keeps date-like strings as raw strings instead of letting Json.NET convert them
                // to DateTime.
                reader.DateParseHandling = DateParseHandling.None;
                result = await JToken.LoadAsync(reader, cancellationToken);
            }
            catch(JsonException)
            {
                result = null;
            }

            // A 403 throws only when the rate limit is exhausted; other 403 replies are returned
            // to the caller with their status.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                VerifyRateLimit(response);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var message = (string?)result?["message"];
                throw new Exception($"Failed to authenticate GitHub request.\r\nResponse from endpoint: \"{message}\"");
            }
            else if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                var message = result?.ToString();
                throw new Exception($"Error performing request.\r\nResponse from endpoint: \"{message}\"");
            } else if(response.StatusCode == HttpStatusCode.NotFound && result == null)
            {
                throw new InvalidGithubEndpointException($"Error performing request to {url}. The endpoint did not return an appropriate response. Is the URL for the endpoint correct?");
            }

            return (response.StatusCode, result);
        }

        public async Task<JToken> Search(string query, int skip, int take, CancellationToken cancellationToken, ILogger logger)
        {
            using var span = ActivitySources.Default.StartActivity("GitHubEndpointProxy.Search", ActivityKind.Internal);
            
            // The page is derived from skip and take, and take must be non-zero. With skip 20 and
            // take 10 the page is 3. Math.Round on a decimal rounds halves to even, so skip 25
            // gives 2.5, which rounds to 2, and the page is 3. Sort and order appear in the
            // template but get no values here.
            var fullUrl = PrependBaseUri("search/repositories?q={query}{&page,per_page,sort,order}")
                .Resolve(new { query, page = Math.Round((decimal)skip / take) + 1, per_page = take });

            var (statusCode, result) = await TryPerformRequest(fullUrl, cancellationToken);
            if (statusCode != HttpStatusCode.OK)
            {
                // The URL and any JSON reply are logged because the exception thrown next carries
                // no message.
                logger.Error("Error performing request to {FullUrl}\n{JsonResult}", fullUrl, result?.ToString());
                throw new InvalidOperationException();
            }

            return result!;
        }

        void VerifyRateLimit(HttpResponseMessage response)
        {
            // Only a remaining count of exactly "0" is treated as rate limiting.
            if (response.Headers.GetValues("X-RateLimit-Remaining").FirstOrDefault() != "0")
            {
                return;
            }
            
            // Record the event in the trace that we were rate limited
            Activity.Current?.AddEvent(new ActivityEvent("Rate Limited"));
            
            // Left at -1 in the message when the reset header does not parse as an integer.
            var secondsValue = -1;
            if (int.TryParse(response.Headers.GetValues("X-RateLimit-Reset").FirstOrDefault(), out var seconds))
            {
                var timestamp = DateTime.UtcNow - new DateTime(1970, 1, 1);
                // The reset header is in seconds since the Unix epoch, so subtracting the current
                // epoch seconds gives the wait. A reset of 1000 seen at 940 gives 60.
                secondsValue = seconds - (int)timestamp.TotalSeconds;
            }

            // The longer message, advising credentials, is used only when both the username and
            // the password are blank.
            if (string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password?.Value))
                throw new Exception($"GitHub request rate limit has been hit. Try operation again in {secondsValue} seconds. Unauthenticated users can perform 10 search requests and 60 non search HTTP requests to GitHub per minute per IP address. It is recommended that you provide credentials to increase this limit.");
            throw new Exception($"GitHub request rate limit has been hit. Try operation again in {secondsValue} seconds.");
        }

        void ApplyAuthorization(HttpRequestMessage msg)
        {
            msg.Headers.AddAuthenticationHeader(username, password?.Value);
        }

        void ApplyAccept(HttpRequestMessage msg)
        {
            // Asks for the v3 JSON representation of the GitHub REST API on every request.
            msg.Headers.Add("Accept", "application/vnd.github.v3+json");
        }

        // Helper class, only exists to improve the ergonomics slightly for the callers of PageTagRequestsAsToken
        public class VersionToken
        {
            public VersionToken(JToken token, Octopus.Versioning.IVersion version)
            {
                Token = token;
                Version = version;
            }

            /// <summary>
            /// The raw tag JSON from the listing; callers read its "name" and "zipball_url" fields.
            /// </summary>
            public JToken Token { get; }
            public Octopus.Versioning.IVersion Version { get; }
        }
    }
}
