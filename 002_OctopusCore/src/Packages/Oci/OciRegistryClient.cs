/*
 * Implements the OCI distribution API over a shared HttpClient: listing repositories and tags,
 * resolving a version's manifest to a layer digest and file extension, and downloading that layer
 * blob to disk. Every registry call goes through Get, which sends the request, retries once with a
 * Bearer token or Basic header when challenged with 401, and turns 404 and other failures into
 * exceptions. Paged listings follow the Link response header through GetNextPageUrl until no Link
 * remains. GetPackageDetails supplies the digest and extension that DownloadPackage needs to name
 * the cached file and fetch the blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Http;
using Octopus.Core.Packages.Docker;
using Octopus.Core.Packages.Extraction;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.Oci
{
    /// <summary>
    /// Keeps no per-request state; credentials and cancellation tokens are passed into each call,
    /// so one instance can serve several registries.
    /// </summary>
    public class OciRegistryClient : IOciRegistryClient
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IGenericPackageExtractor genericPackageExtractor;
        readonly ILogger logger;
        /// <summary>
        /// Injected rather than created here, and never disposed by this class, so its lifetime
        /// belongs to the caller.
        /// </summary>
        readonly HttpClient client;
        /// <summary>
        /// Captures the text between '&lt;' and '&gt;' that comes before "; rel=", e.g.
        /// `&lt;/v2/_catalog?last=b&amp;n=100&gt;; rel="next"` yields
        /// `/v2/_catalog?last=b&amp;n=100`; the greedy `.*` takes everything up to the last '&gt;'
        /// before rel=.
        /// </summary>
        static readonly Regex LinkRegex = new Regex("\\<(?<link>.*)>;\\s*rel=", RegexOptions.Compiled);

        public OciRegistryClient(
            IOctopusFileSystem fileSystem,
            IGenericPackageExtractor genericPackageExtractor,
            HttpClient httpClient,
            ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.genericPackageExtractor = genericPackageExtractor;
            this.logger = logger;
            client = httpClient;
        }

        /// <summary>
        /// Streams the blob named by digest into directory under the cached package file name and
        /// returns that path; the response body is copied straight to the file, so the whole blob
        /// is never held in memory.
        /// </summary>
        public async Task<string?> DownloadPackage(Uri url,
                                                   string packageId,
                                                   IVersion version,
                                                   string extension,
                                                   string digest,
                                                   string directory,
                                                   ICredentials? credentials,
                                                   ILog log,
                                                   CancellationToken cancellationToken)
        {
            // Both folders are created up front, and creating one that already exists is skipped.
            var ociDirectory = Path.Combine(directory, "oci");
            if (!Directory.Exists(ociDirectory))
            {
                Directory.CreateDirectory(ociDirectory);
            }

            var staging = Path.Combine(ociDirectory, "staging");
            if (!Directory.Exists(staging))
            {
                Directory.CreateDirectory(staging);
            }

            var fileName = PackageName.ToCachedFileName(packageId, version, extension);
            var downloadPath = Path.Combine(directory, fileName);

            Stream? fileStream = null;

            try
            {
                // Opened before the request so a file that cannot be written fails before any
                // network traffic; FileShare.Read lets readers open it while the copy runs.
                fileStream = fileSystem.OpenFile(downloadPath, FileAccess.Write, FileShare.Read);

                // Get has already thrown on 401 after a retry, on 404 and on other non-success
                // codes, so a response that reaches the status check has normally succeeded.
                using (var response = await Get(new Uri($"{url}/{packageId}/blobs/{digest}"), credentials, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ControlledFailureException($"Failed to download artifact from OCI registry (Status Code {(int)response.StatusCode}). Reason: {response.ReasonPhrase}");
                    }

                    await response.Content.CopyToAsync(fileStream, cancellationToken);
                    return downloadPath;
                }
            }
            finally
            {
                // Disposal is asynchronous so buffered bytes are flushed to disk without blocking,
                // and it runs on success, failure and cancellation alike.
                if (fileStream != null)
                {
                    await fileStream.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Yields repository names one at a time across catalog pages of up to 100 entries, asking
        /// for the next page only after the current one has been consumed.
        /// </summary>
        public async IAsyncEnumerable<string> ListPackages(Uri url, ICredentials? credentials, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var uri = url.AddPath("_catalog?n=100");
            while (uri != null)
            {
                string? content = null;
                var response = await GetWrapHttpExceptions(uri);
                content = await response.Content.ReadAsStringAsync(cancellationToken);

                // An empty body ends the enumeration with a warning instead of failing the JSON
                // parse.
                if (string.IsNullOrEmpty(content))
                {
                    logger.Warning("Received empty response from OCI registry {Url}", uri.AbsoluteUri);
                    yield break;
                }

                var packageJToken = GetRepositoriesRootFromJsonResponse(content);

                // A missing or empty "repositories" array means the server has nothing more to
                // list, so paging stops even if a Link header was sent.
                if (packageJToken.IsNullOrEmpty())
                {
                    //Server response was valid but contains no results
                    break;
                }

                foreach (var package in packageJToken.ToObject<List<string>>().ToArray())
                {
                    yield return package;
                }

                //https://github.com/opencontainers/distribution-spec/blob/master/spec.md#pagination
                uri = GetNextPageUrl(response);
            }

            // The try/catch lives in this non-iterator local function because an iterator cannot
            // yield inside a try block that has a catch clause.
            async Task<HttpResponseMessage> GetWrapHttpExceptions(Uri? uri)
            {
                HttpResponseMessage? result = null;
                try
                {
                    result = await Get(uri ?? throw new InvalidOperationException(), credentials, cancellationToken);
                }
                catch (Exception e)
                {
                    // Rethrows the exception unpacked from any wrapper, keeping its original stack
                    // trace; Throw never returns, so `result!` is reached only after a successful
                    // Get.
                    ExceptionDispatchInfo.Capture(e.UnpackFromContainers()).Throw();
                }

                return result!;
            }

            JToken? GetRepositoriesRootFromJsonResponse(string content)
            {
                try
                {
                    //container registry api returns us an object: { repositories: ['octopus/helloworld', 'octopus/helloworld2', 'octopus/webapp'] }
                    return JObject.Parse(content).SelectToken("repositories");
                }
                catch (Exception)
                {
                    // The raw body is logged before rethrowing so that a non-JSON reply, such as
                    // an HTML error page, can be seen in the logs.
                    logger.Information("Response from OCI registry: {Content}", content);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the raw JSON body of each tags/list page, up to 1000 tags per page, rather than
        /// the tag names themselves.
        /// </summary>
        public async Task<IList<string>?> ListVersions(Uri url, string packageId, ICredentials? credentials, CancellationToken cancellationToken)
        {
            return await GetAllPages(url.AddPath($"/{packageId}/tags/list?n=1000"), credentials, cancellationToken);
        }

        /// <summary>
        /// Walks the Link chain from url and collects each page's body string in request order; the
        /// loop stops when a response has no Link header.
        /// </summary>
        async Task<IList<string>> GetAllPages(Uri url, ICredentials? credentials, CancellationToken cancellationToken)
        {
            var result = new List<string>();

            var uri = url;

            while (uri != null)
            {
                // Each page response is disposed once its body has been read and the next URL
                // taken from its headers.
                using (var pageResponse = await Get(uri, credentials, cancellationToken))
                {
                    result.Add(await pageResponse.Content.ReadAsStringAsync(cancellationToken));
                    uri = GetNextPageUrl(pageResponse);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when there is no Link header, which is the signal that paging is done; only
        /// the first Link value is read.
        /// </summary>
        static Uri? GetNextPageUrl(HttpResponseMessage response)
        {
            response.Headers.TryGetValues("Link", out var linkHeaders);
            var linkHeader = linkHeaders?.FirstOrDefault();
            if (linkHeader == null)
            {
                return null;
            }

            var uriInLinkHeader = LinkRegex.Match(linkHeader).Groups["link"].Value;
            //next paging link is supplied as a relative link but some registries (e.g. gcr.io) supply it as an absolute path.
            //The registry spec quite clearly says relative so lets check that first
            //https://github.com/opencontainers/distribution-spec/blob/master/spec.md#listing-tags
            if (Uri.TryCreate(uriInLinkHeader, UriKind.Relative, out var relativeUri))
            {
                // Relative links resolve against the URI of the request that produced them, so
                // `/v2/x/tags/list?last=9&n=1000` keeps the registry host and replaces the path
                // and query.
                return new Uri(response.RequestMessage.RequestUri, relativeUri);
            }

            // A string that is already an absolute URI is not a valid relative URI, so the first
            // check fails and it is used as it stands.
            if (Uri.TryCreate(uriInLinkHeader, UriKind.Absolute, out var absoluteUri))
            {
                return absoluteUri;
            }

            // Reached when the Link value fits neither form, including when LinkRegex does not
            // match and the captured group is empty.
            throw new Exception("Unable to parse Link header from OCI registry API call as url: " + linkHeader);
        }

        /// <summary>
        /// Fetches the manifest for the version's tag and returns the first layer's digest together
        /// with the file extension to store it under.
        /// </summary>
        public async Task<(string? Digest, string Extension)> GetPackageDetails(Uri url, string packageId, IVersion version, ICredentials? credentials, CancellationToken cancellationToken)
        {
            var tag = FixVersion(version);
            // ApplyAccept asks for an OCI image manifest; it is applied again if Get retries after
            // an auth challenge.
            var manifestResponse = await Get(new Uri($"{url}/{packageId}/manifests/{tag}"), credentials, cancellationToken, ApplyAccept);

            var manifest = JsonConvert.DeserializeObject<JObject>(await manifestResponse.Content.ReadAsStringAsync(cancellationToken));

            // Starts empty and collects every validation message so that the exception lists them
            // all, comma separated.
            string[] errors = [];
            if (manifest == null || !ValidateManifest(manifest, out var layer, out var digest, ref errors))
            {
                throw new InvalidOciManifestException("Invalid response when trying to download manifest from OCI registry" + (errors.Any() ? " (" + errors.CommaSeparate() + ")" : ""));
            }

            var extension = GetExtensionFromManifest(layer);

            return (digest, extension);
        }

        /// <summary>
        /// Checks only the first entry of "layers"; a manifest without a "layers" key, such as a
        /// multi-image index, fails with the unsupported-type message.
        /// </summary>
        internal static bool ValidateManifest(JObject manifest, out JToken? layer, out string? digest, ref string[] errors)
        {
            var layers = manifest.Value<JToken?>("layers");
            if (layers == null)
            {
                errors = errors.Append("Unsupported OCI image manifest type: only single-image manifests are supported").ToArray();
                layer = null;
                digest = null;
#pragma warning disable S2583
                // Both out values have just been set to null, so this branch always returns false.
                return layer != null && digest != null;
#pragma warning restore S2583
            }

            if (!layers.HasValues)
            {
                errors = errors.Append("OCI manifest contains no layers").ToArray();
                layer = null;
                digest = null;
#pragma warning disable S2583
                // As above, both are null here, so an empty "layers" array always returns false.
                return layer != null && digest != null;
#pragma warning restore S2583
            }

            layer = layers[0];

            // A layer without a "digest" string adds an error and makes the method return false.
            digest = layer?.Value<string>("digest");
            if (digest == null)
            {
                errors = errors.Append("no digest found").ToArray();
            }

            return layer != null && digest != null;
        }

        /// <summary>
        /// Replaces every '+' in the version text with '_'; for example 1.2.0+build5 becomes the
        /// tag 1.2.0_build5.
        /// </summary>
        static string? FixVersion(IVersion version)
        {
            // OCI tags can't contain '+' so swap to '_' for docker images built by Octopus
            return version.ToString()?.Replace("+", "_");
        }

        /// <summary>
        /// Prefers the extension of the layer's org.opencontainers.image.title annotation when the
        /// extractor supports it; otherwise the layer mediaType chooses between .tgz and .tar.
        /// </summary>
        string GetExtensionFromManifest(JToken? layer)
        {
            var artifactTitle = layer.Value<JObject>("annotations")?["org.opencontainers.image.title"]?.Value<string>() ?? "";
            // The comparison ignores case and returns the entry from SupportedExtensions, so a
            // title ending in ".ZIP" gives ".zip" when ".zip" is listed; a missing title becomes
            // "", which has no extension and matches nothing.
            var extensionFromTitle = genericPackageExtractor.SupportedExtensions.FirstOrDefault(ext => Path.GetExtension(artifactTitle).Equals(ext, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(extensionFromTitle))
            {
                return extensionFromTitle;
            }

            var mediaType = layer.Value<string>("mediaType") ?? throw new ControlledFailureException("Invalid manifest, missing mediaType property");
            // For example "application/vnd.oci.image.layer.v1.tar+gzip" gives .tgz; every other
            // mediaType falls back to .tar.
            if (mediaType.EndsWith("tar+gzip"))
            {
                return ".tgz";
            }

            return ".tar";
        }

        static void ApplyAccept(HttpRequestMessage request)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.oci.image.manifest.v1+json"));
        }

        /// <summary>
        /// Returns a response the caller must dispose; only the request message is disposed here.
        /// </summary>
        async Task<HttpResponseMessage> Get(Uri url, ICredentials? credentials, CancellationToken cancellationToken, Action<HttpRequestMessage>? customAcceptHeader = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            try
            {
                var networkCredential = credentials.GetCredential(url, "Basic");
                // A Basic header is sent up front only when the credential has a non-blank user
                // name or password; otherwise the first request goes out anonymously.
                if (!string.IsNullOrWhiteSpace(networkCredential?.UserName) || !string.IsNullOrWhiteSpace(networkCredential?.Password))
                {
                    request.Headers.AddAuthenticationHeader(networkCredential);
                }

                customAcceptHeader?.Invoke(request);

                var response = await client.SendAsync(request, cancellationToken);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthenticationHeaderValue authResponse;
                    try
                    {
                        // Any failure while resolving the challenge, including a token request
                        // that fails or a missing realm, is rethrown as
                        // DockerRegistrySearchNotSupportedException carrying the original message.
                        authResponse = await GetAuthRequestHeader(response, networkCredential, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        logger.Warning(e, "Failed to get authentication header. Assuming this feed does not support search.");
                        throw new DockerRegistrySearchNotSupportedException("Failed to get authentication header, this feed may not support search. " + e.Message);
                    }

                    // A new request is built for the retry because HttpClient will not send the
                    // same HttpRequestMessage twice; the Accept header has to be added again.
                    request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = authResponse;
                    customAcceptHeader?.Invoke(request);

                    response = await client.SendAsync(request, cancellationToken);

                    // The retry happens only once; a second 401 ends with an exception that
                    // includes any response body.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                        var message = $"Authorization to `{url}` failed.";
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            message += " " + responseContent;
                        }

                        throw new Exception(message);
                    }
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    string responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    DockerRegistrySearchNotSupportedException.NotFound(request.RequestUri.ToString(), responseContent);
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = $"Request to OCI registry located at `{url}` failed with {response.StatusCode}:{response.ReasonPhrase}.";
                    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        errorMessage += " " + responseContent;
                    }

                    throw new Exception(errorMessage);
                }

                return response;
            }

            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// Sends the credential to the token endpoint and returns the token string; a non-success
        /// status falls through to the exception after the finally block.
        /// </summary>
        async Task<string> RetrieveAuthenticationToken(string authUrl, NetworkCredential? credential, CancellationToken cancellationToken)
        {
            HttpResponseMessage? response = null;
            try
            {
                // The request message is disposed straight after sending, while the response is
                // kept until its body has been read.
                using (var msg = new HttpRequestMessage(HttpMethod.Get, authUrl))
                {
                    msg.Headers.AddAuthenticationHeader(credential);
                    response = await client.SendAsync(msg, cancellationToken);
                }

                if (response.IsSuccessStatusCode)
                {
                    return await ExtractTokenFromResponse(response, cancellationToken);
                }
            }
            finally
            {
                response?.Dispose();
            }

            throw new Exception("Unable to retrieve authentication token required to perform operation.");
        }

        /// <summary>
        /// A Bearer challenge wins over Basic when both are offered; the Bearer path fetches a
        /// token from the realm, while Basic simply reuses the credential.
        /// </summary>
        async Task<AuthenticationHeaderValue> GetAuthRequestHeader(HttpResponseMessage response, NetworkCredential? credential, CancellationToken cancellationToken)
        {
            var headerValue = response.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme == "Bearer");
            if (headerValue != null)
            {
                var serviceUrl = GetOAuthServiceUrl(headerValue);
                var bearerValue = await RetrieveAuthenticationToken(serviceUrl, credential, cancellationToken);
                return new AuthenticationHeaderValue("Bearer", bearerValue);
            }

            if (response.Headers.WwwAuthenticate.Any(a => a.Scheme == "Basic"))
            {
                return credential.CreateAuthenticationHeader();
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new Exception($"Unknown Authentication scheme for Uri `{response.RequestMessage.RequestUri}` - {responseContent}");
        }

        /// <summary>
        /// Splits the challenge parameters on commas outside double quotes, so a scope such as
        /// "repository:app:pull,push" stays whole, then strips the quotes from each value.
        /// </summary>
        static string GetOAuthServiceUrl(AuthenticationHeaderValue auth)
        {
            // Keys are the text before the first '='; a duplicate key makes ToDictionary throw.
            var attributes = Regex.Split(auth.Parameter, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                                 .ToDictionary(
                                      x => x.Substring(0, x.IndexOf('=')),
                                      y => y.Substring(y.IndexOf('=') + 1, y.Length - y.IndexOf('=') - 1).Trim('\"'));

            // A challenge without realm throws KeyNotFoundException here, which Get reports as
            // search not supported.
            var uriBuilder = new UriBuilder(attributes["realm"]);

            var queryParameters = new Dictionary<string, string>();

            // Service and scope are URL-encoded and become query parameters in that order; for
            // example realm R, service S and scope repository:app:pull give a query of
            // service=S&scope=repository%3aapp%3apull.
            if (attributes.TryGetValue("service", out var service))
            {
                queryParameters.Add("service", HttpUtility.UrlEncode(service));
            }

            if (attributes.TryGetValue("scope", out var scope))
            {
                queryParameters.Add("scope", HttpUtility.UrlEncode(scope));
            }

            uriBuilder.Query = "?" + string.Join("&", queryParameters.Select(kvp => kvp.Key + "=" + kvp.Value).ToArray());

            return uriBuilder.ToString();
        }

        /// <summary>
        /// Reads only the "token" property of the JSON body; a body without it throws the same
        /// message as a failed token request.
        /// </summary>
        static async Task<string> ExtractTokenFromResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var json = JObject.Parse(responseContent);
            var token = (string?)json.SelectToken("token");
            
            if (token != null)
            {
                return token;
            }

            throw new Exception("Unable to retrieve authentication token required to perform operation.");
        }
    }
}
