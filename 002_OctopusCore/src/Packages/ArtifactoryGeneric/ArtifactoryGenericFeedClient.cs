/*
 * Talks to an Artifactory server through its AQL search endpoint to list packages and versions in
 * one repository, pick the artifact that a caller-supplied regex accepts, and build its download
 * URI. A package id is a slash-separated string: its last segment filters artifact names and the
 * rest must equal the artifact's folder path. Callers supply the regex or version selector, so how
 * a file name maps to module, extension or version is decided outside this class. Every HTTP call
 * goes through Request, which adds basic credentials and, on a 401, builds a bearer or basic
 * header from the server's challenge and retries once, throwing on any remaining failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Http;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Packages.Extraction;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Path = System.IO.Path;

namespace Octopus.Core.Packages.ArtifactoryGeneric
{
    public class ArtifactoryGenericFeedClient : IArtifactoryGenericFeedClient
    {
        /// <summary>
        /// Created once by the factory and shared by every request this instance sends.
        /// </summary>
        readonly HttpClient client;
        /// <summary>
        /// Appended to the feed URI, so the search goes to the Artifactory instance the feed points
        /// at.
        /// </summary>
        readonly string AqlPath = "artifactory/api/search/aql";

        public ArtifactoryGenericFeedClient(IOctopusHttpClientFactory clientFactory)
        {
            client = clientFactory.CreateClient();
        }

        public async Task<IEnumerable<PackageDescription>> ListPackages(Uri feedUri,
                                                                        string searchTerm,
                                                                        string repository,
                                                                        Func<ArtifactoryArtifact, Match> packageMatchExtractor,
                                                                        ICredentials credentials,
                                                                        CancellationToken cancellationToken)
        {
            // Finds items in the repository whose name contains the search term anywhere, because
            // of the wildcards on both sides. Values go through EscapeAqlValue so quotes in them
            // stay inside the AQL string literals. "modified" is not requested here.
            var aql = new StringContent($@"items.find({{""repo"":{{""$eq"":""{EscapeAqlValue(repository)}""}}, ""$and"":[{{""name"": {{""$match"":""*{EscapeAqlValue(searchTerm)}*""}}}}]}}).include(""repo"", ""path"", ""name"")", Encoding.UTF8);

            var response = await Post(feedUri.AddPath(AqlPath), aql, credentials, cancellationToken).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var jsonResponse = JsonConvert.DeserializeObject<JObject>(content);
            // PackageId joins the artifact's folder with the "module" group, so path "com/acme"
            // and module "tool" give "com/acme/tool". Failed matches are dropped, and DistinctBy
            // keeps only the first artifact for each PackageId, which is why Name reports that
            // artifact's "baseRev" as the first matching version. The chain is deferred, so the
            // matcher runs when the caller enumerates the result.
            var artifactoryArtifacts = ArtifactoryArtifact.CreateMany(feedUri, jsonResponse)
                                                          .Select(artifactDetails => new
                                                          {
                                                              artifactDetails,
                                                              Matches = packageMatchExtractor(artifactDetails)
                                                          })
                                                          .Select(a => new
                                                          {
                                                              a.artifactDetails,
                                                              a.Matches,
                                                              PackageId = a.artifactDetails.Path + "/" + a.Matches.Groups["module"]
                                                          })
                                                          .Where(ad => ad.Matches?.Success ?? false)
                                                          .DistinctBy(d => d.PackageId)
                                                          .Select(ad => new PackageDescription
                                                          {
                                                              PackageId = ad.PackageId,
                                                              Name =
                                                                  $"Organisation: {ad.Matches.Groups["orgPath"]}, " +
                                                                  $"Module: {ad.Matches.Groups["module"]}, " +
                                                                  $"Extension: {ad.Matches.Groups["ext"]}, " +
                                                                  $"First matching package version: {ad.Matches.Groups["baseRev"]}"
                                                          });
            return artifactoryArtifacts;
        }

        public async Task<IEnumerable<string>> ListVersions(Uri feedUri,
                                                            string repository,
                                                            string packageId,
                                                            Func<ArtifactoryArtifact, string> versionSelector,
                                                            ICredentials credentials,
                                                            CancellationToken cancellationToken)
        {
            // "com/acme/tool" splits into artifact name filter "tool" and folder path "com/acme",
            // the same split that ListPackages used to build the id.
            var artifactId = GetActualPackageId(packageId);
            var path = GetPackagePath(packageId);

            // Null and empty versions from the selector are skipped. The filter is deferred and
            // runs when the caller enumerates the result.
            var versions = (await GetAllPackages(feedUri, repository, artifactId, path, credentials, cancellationToken).ConfigureAwait(false))
                           .Select(versionSelector)
                           .Where(v => !v.IsNullOrEmpty());

            return versions;
        }

        /// <summary>
        /// Shared lookup behind GetDownloadPackagePath and GetPackageDetails, so both pick the same
        /// artifact for the same inputs.
        /// </summary>
        async Task<ArtifactoryArtifact?> GetMatchingArtifact(Uri feedUri,
                                                             string repository,
                                                             string packageId,
                                                             Func<ArtifactoryArtifact, Match> packageMatcher,
                                                             ICredentials credentials,
                                                             CancellationToken cancellationToken)
        {
            var artifactId = GetActualPackageId(packageId);
            var path = GetPackagePath(packageId);

            // Null and unsuccessful matches are filtered here, so the first artifact the query
            // returns whose name matches the regex is taken.
            var artifact = (await GetAllPackages(feedUri, repository, artifactId, path, credentials, cancellationToken).ConfigureAwait(false))
                           .Select(artifact => new { artifact, matches = packageMatcher(artifact) })
                           .Where(a => a.matches?.Success ?? false)
                           .Select(a => a.artifact)
                           .FirstOrDefault();
            return artifact;
        }

        /// <summary>
        /// Returns null when no artifact matches, the matcher returns null for the chosen artifact,
        /// or no file extension can be determined.
        /// </summary>
        public async Task<(Uri DownloadUri, string PackageExtension)?> GetDownloadPackagePath(Uri feedUri,
                                                                                              string repository,
                                                                                              string packageId,
                                                                                              Func<ArtifactoryArtifact, Match> packageMatcher,
                                                                                              ICredentials credentials,
                                                                                              CancellationToken cancellationToken)
        {
            var artifact = await GetMatchingArtifact(feedUri, repository, packageId, packageMatcher, credentials, cancellationToken);
            if (artifact == null)
                return null;

            // The matcher runs again on the chosen artifact to read its capture groups, because
            // GetMatchingArtifact returns only the artifact.
            var matches = packageMatcher(artifact);
            if (matches == null)
                return null;

            var extensionCapture = matches.Groups["ext"].ToString();
            // The tar extractor's recognised extension wins first. Next comes the "ext" group with
            // a dot added, so "zip" becomes ".zip". Last is whatever Path.GetExtension finds on
            // the download path, which is empty for a name without a dot, and that leads to the
            // null return below.
            var extension = TarPackageExtractor.TryMatchTarExtensions(artifact.DownloadPath, out _, out var extensionFromTar)
                ? extensionFromTar
                : !string.IsNullOrWhiteSpace(extensionCapture)
                    ? "." + extensionCapture
                    : Path.GetExtension(artifact.DownloadPath);
            if (extension.IsNullOrEmpty())
                return null;

            // The download URI is the feed URI followed by the artifact's
            // "artifactory/repo/path/name" path.
            return (feedUri.AddPath(artifact.DownloadPath), extension);
        }

        public async Task<ArtifactoryArtifact?> GetPackageDetails(Uri feedUri,
                                                                  string repository,
                                                                  string packageId,
                                                                  Func<ArtifactoryArtifact, Match> packageMatcher,
                                                                  ICredentials credentials,
                                                                  CancellationToken cancellationToken)
        {
            var artifact = await GetMatchingArtifact(feedUri, repository, packageId, packageMatcher, credentials, cancellationToken);
            return artifact;
        }

        public async Task<HttpResponseMessage> DownloadPackage(Uri downloadUri,
                                                               ICredentials credentials,
                                                               CancellationToken cancellationToken)
        {
            // Goes through Request, so the same credential handling and 401 retry apply. The
            // returned response belongs to the caller.
            var response = await Get(downloadUri, credentials, cancellationToken);
            return response;
        }

        /// <summary>
        /// Empty segments are dropped, so "/com//acme/tool/" still yields "tool". An id with no
        /// non-empty segment makes Last throw.
        /// </summary>
        static string GetActualPackageId(string packageId)
        {
            var packageParts = packageId.Split("/", StringSplitOptions.RemoveEmptyEntries);
            return packageParts.Last();
        }

        /// <summary>
        /// Drops the last segment and rejoins the rest with "/", so a single-segment id has no
        /// folder segments.
        /// </summary>
        static string GetPackagePath(string packageId)
        {
            var packageParts = packageId.Split("/", StringSplitOptions.RemoveEmptyEntries);
            return packageParts.SkipLast(1).StringJoin("/");
        }

        /// <summary>
        /// JsonConvert.ToString returns a JSON string literal with quotes and backslashes escaped,
        /// and the Substring strips its surrounding double quotes. For example, a"b becomes a\"b.
        /// Null is treated as an empty string.
        /// </summary>
        static string EscapeAqlValue(string value)
        {
            var quoted = JsonConvert.ToString(value ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }

        async Task<ArtifactoryArtifact[]> GetAllPackages(Uri feedUri,
                                                         string repository,
                                                         string artifactId,
                                                         string path,
                                                         ICredentials credentials,
                                                         CancellationToken cancellationToken)
        {
            // The name must contain the artifact id, but the folder path must equal the given path
            // exactly. "modified" is included here so results carry LastModified.
            var aql = new StringContent($@"items.find({{""repo"":{{""$eq"":""{EscapeAqlValue(repository)}""}}, ""$and"":[{{""name"": {{""$match"":""*{EscapeAqlValue(artifactId)}*""}}}}, {{""path"": {{""$eq"":""{EscapeAqlValue(path)}""}}}}]}}).include(""repo"", ""path"", ""name"", ""modified"")", Encoding.UTF8);

            var response = await Post(feedUri.AddPath(AqlPath), aql, credentials, cancellationToken).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var jsonResponse = JsonConvert.DeserializeObject<JObject>(content);
            return ArtifactoryArtifact.CreateMany(feedUri, jsonResponse);
        }

        /// <summary>
        /// The optional callback can set headers, such as Accept, on the outgoing message. Request
        /// applies it again on the retry.
        /// </summary>
        public async Task<HttpResponseMessage> Get(
            Uri url,
            ICredentials credentials,
            CancellationToken cancellationToken,
            Action<HttpRequestMessage>? customAcceptHeader = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            return await Request(request, url, credentials, cancellationToken, customAcceptHeader).ConfigureAwait(false);
        }

        async Task<HttpResponseMessage> Post(
            Uri url,
            HttpContent content,
            ICredentials credentials,
            CancellationToken cancellationToken,
            Action<HttpRequestMessage>? customAcceptHeader = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            return await Request(request, url, credentials, cancellationToken, customAcceptHeader).ConfigureAwait(false);
        }

        /// <summary>
        /// GetCredential must return a credential for the URL or a DomainException is thrown. The
        /// first attempt carries basic auth only when the password is not blank; otherwise it goes
        /// out without authentication and relies on the 401 path. A second 401 after the retry
        /// throws with the response body. Any other non-success status throws with the status,
        /// reason phrase and body.
        /// </summary>
        async Task<HttpResponseMessage> Request(
            HttpRequestMessage request,
            Uri url,
            ICredentials credentials,
            CancellationToken cancellationToken,
            Action<HttpRequestMessage>? customAcceptHeader = null)
        {
            try
            {
                var networkCredential = credentials.GetCredential(url, "Basic");
                if (networkCredential == null)
                    throw new DomainException("Unable to authenticate with Artifactory");

                // With a blank password the header is left off, so the server's challenge decides
                // the scheme.
                if (!string.IsNullOrWhiteSpace(networkCredential.Password))
                    request.Headers.AddAuthenticationHeader(networkCredential);

                customAcceptHeader?.Invoke(request);

                var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var authenticationHeader = await GetAuthRequestHeader(response, networkCredential, cancellationToken);
                    // The retry keeps the original method and body, and the caller's accept
                    // header is applied again because this is a new message.
                    request = new HttpRequestMessage(request.Method, url) { Content = request.Content };
                    request.Headers.Authorization = authenticationHeader;

                    customAcceptHeader?.Invoke(request);

                    response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var content = await response.Content.ReadAsStringAsync(cancellationToken);
                        var errorMessage = $"Authorization to `{url}` failed.";
                        if (!string.IsNullOrWhiteSpace(content))
                            errorMessage += " " + content;
                        throw new Exception(errorMessage);
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = $"Request to Artifactory located at `{url}` failed with {response.StatusCode}:{response.ReasonPhrase}.";
                    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(content))
                        errorMessage += " " + content;
                    throw new Exception(errorMessage);
                }

                return response;
            }
            finally
            {
                // Only the message currently held in request is disposed here; after a 401 that is
                // the retry message.
                request.Dispose();
            }
        }

        /// <summary>
        /// Sends a GET with basic credentials to the token endpoint built from a bearer challenge.
        /// A success status yields the token from the JSON body. Any other status falls through to
        /// the exception after the response is disposed.
        /// </summary>
        async Task<string> RetrieveAuthenticationToken(string authUrl,
                                                       NetworkCredential credential,
                                                       CancellationToken cancellationToken)
        {
            HttpResponseMessage? response = null;
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, authUrl))
                {
                    requestMessage.Headers.AddAuthenticationHeader(credential);
                    response = await client.SendAsync(requestMessage, cancellationToken);
                }

                if (response.IsSuccessStatusCode)
                    return await ExtractTokenFromResponse(response, cancellationToken);
            }
            finally
            {
                response?.Dispose();
            }

            throw new Exception("Unable to retrieve authentication token required to perform operation.");
        }

        /// <summary>
        /// A Bearer challenge is preferred: its realm, service and scope build a token request, and
        /// the token becomes the new header. A Basic challenge reuses the credential directly. Any
        /// other challenge throws.
        /// </summary>
        async Task<AuthenticationHeaderValue> GetAuthRequestHeader(HttpResponseMessage response,
                                                                   NetworkCredential credential,
                                                                   CancellationToken cancellationToken)
        {
            var bearerHeaderValue = response.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme == "Bearer");
            if (bearerHeaderValue != null)
            {
                var authenticationUri = GetOAuthServiceUrl(bearerHeaderValue);
                var token = await RetrieveAuthenticationToken(authenticationUri, credential, cancellationToken);

                return new AuthenticationHeaderValue("Bearer", token);
            }

            if (response.Headers.WwwAuthenticate.Any(a => a.Scheme == "Basic"))
                return credential.CreateAuthenticationHeader();

            throw new Exception($"Unknown Authentication scheme for Uri `{response.RequestMessage.RequestUri}`");
        }

        static string GetOAuthServiceUrl(AuthenticationHeaderValue auth)
        {
            // Splits the challenge on commas followed by an even number of quotes, so commas
            // inside quoted values are kept. For realm="R",service="s",scope="a,b" this gives
            // three entries, and the comma in "a,b" survives because only one quote follows it.
            // Each entry is cut at its first '=' and the value is stripped of quotes. A repeated
            // key or an entry without '=' throws.
            var authParams = Regex.Split(auth.Parameter, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                                 .ToDictionary(x => x.Substring(0, x.IndexOf('=')), y => y.Substring(y.IndexOf('=') + 1, y.Length - y.IndexOf('=') - 1).Trim('"'));
            // A challenge without a realm parameter throws a KeyNotFoundException here.
            var builder = new UriBuilder(authParams["realm"]);

            var queryparams = new Dictionary<string, string>();
            // Only service and scope are forwarded, URL-encoded, as query parameters. Any other
            // challenge parameter is ignored.
            if (authParams.TryGetValue("service", out var service)) queryparams.Add("service", System.Web.HttpUtility.UrlEncode(service));
            if (authParams.TryGetValue("scope", out var scope)) queryparams.Add("scope", System.Web.HttpUtility.UrlEncode(scope));

            builder.Query = "?" + string.Join("&", queryparams.Select(kvp => kvp.Key + "=" + kvp.Value).ToArray());

            return builder.ToString();
        }

        static async Task<string> ExtractTokenFromResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Reads the "token" property of the JSON body. A body without it throws below.
            var token = (string)JObject.Parse(json).SelectToken("token")!;
            if (token != null)
                return token;

            throw new Exception("Unable to retrieve authentication token required to perform operation.");
        }
    }
}
