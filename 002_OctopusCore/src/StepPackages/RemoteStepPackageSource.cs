/*
 * Reads a remote step package catalog and builds lazily downloaded feed items from it.
 * GetPackageIndex builds the catalog URL and sends a GET with a version header, adding a serial
 * header when a license key exists. It parses the JSON and keeps only entries typed
 * "step-package", with one feed item for each listed version. Each feed item downloads its zip on
 * first request, checks the SHA-256 against the version's "checksum", and caches the bytes.
 * Metadata comes from the catalog when a "metadata" entry is present, otherwise from the
 * downloaded zip. HTTP and JSON failures are returned as failed results rather than thrown.
 */
using System.Dynamic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Properties;
using Octopus.Data;
using Octopus.Core.Http;
using Serilog;

namespace Octopus.Core.StepPackages
{
    public class RemoteStepPackageSource : IRemoteStepPackageSource
    {
        private const string indexPath = "catalog";
        private const string downloadPath = "download";
        private const string stepPackageType = "step-package";
        private readonly IRemoteStepPackageSourceConfiguration configuration;
        private readonly ILogger logger;
        private readonly StepPackageMetadataReader metadataReader;
        private readonly ILicenseRepository licenseRepository;
        private readonly IOctopusHttpClientFactory httpClientFactory;

        public RemoteStepPackageSource(
            IRemoteStepPackageSourceConfiguration configuration,
            StepPackageMetadataReader metadataReader,
            ILogger logger,
            ILicenseRepository licenseRepository,
            IOctopusHttpClientFactory httpClientFactory
        )
        {
            this.configuration = configuration;
            this.logger = logger;
            this.licenseRepository = licenseRepository;
            this.httpClientFactory = httpClientFactory;
            this.metadataReader = metadataReader;
        }

        public async Task<IResult<IReadOnlyList<IStepPackageFeedItem>>> GetPackageIndex(CancellationToken cancellationToken)
        {
            // An unset or whitespace URL fails right away without any network call.
            if (!configuration.IsConfigured)
            {
                return Result<IReadOnlyList<IStepPackageFeedItem>>.Failed("URL for remote package source has not been configured.");
            }

            try
            {
                var url = GetIndexUrl();

                // A null or undeserializable body is rethrown wrapped, so its
                // JsonException is the inner exception matched by the filter below.
                var indexResource = await GetIndexResource(url, cancellationToken);

                // A package with versions "1.0.0" and "2.0.0" becomes two feed items, each with
                // its own download URL. Feed items keep the version's raw object, which holds the
                // checksum and any metadata.
                var feedItems = indexResource.ToStepPackageIndex(logger)
                    .Select(feedResource => new StepPackageFeedItem(metadataReader, feedResource.identifier, GetPackageContentsUrl(feedResource.identifier), feedResource.value, httpClientFactory))
                    .ToList();
                return Result<IReadOnlyList<IStepPackageFeedItem>>.Success(feedItems);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex.InnerException is JsonException)
            {
                // The first line of the message is fixed and the second is the exception's
                // message. For a body that could not be parsed, that second line is the wrapper's
                // "Response could not be deserialized".
                var errorString = new StringBuilder();
                errorString.AppendLine("Error fetching package index.");
                errorString.AppendLine(ex.Message);
                return Result<IReadOnlyList<IStepPackageFeedItem>>.Failed(errorString.ToString());
            }
        }

        async Task<IndexResource> GetIndexResource(Uri indexUri, CancellationToken cancellationToken)
        {
            var client = httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, indexUri);

            // The serial header is sent only when a current license key exists. The version header
            // below is always sent.
            if (licenseRepository.TryGetCurrentLicenseKey(out var licenseKey, out var _))
            {
                request.Headers.Add("X-SERVER-SERIAL", licenseKey.SerialNumber);
            }

            request.Headers.Add("X-SERVER-VERSION", OctopusApplication.InformationalVersion);

            var response = await client.SendAsync(request, cancellationToken);

            // A non-success status is thrown as an HttpRequestException with the status code,
            // method, URI and body, which the caller's filter catches.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException(
                    $"Call failed with status code {(int)response.StatusCode} ({response.ReasonPhrase}): {request.Method} {request.RequestUri} \n{body}");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            // Any failure here, including the explicit null check, is wrapped in a plain Exception
            // with the original as the inner exception. The caller turns the wrapper into a failed
            // result only when that inner exception is a JsonException. JsonSerializationException
            // derives from JsonException, so it qualifies.
            try
            {
                var deserializedFeedResource = JsonConvert.DeserializeObject<IndexResource>(content);
                if (deserializedFeedResource is null)
                {
                    throw new JsonSerializationException("Deserialized resource was null");
                }

                return deserializedFeedResource;
            }
            catch (Exception e)
            {
                throw new Exception("Response could not be deserialized", e);
            }
        }

        Uri GetIndexUrl()
        {
            // Trimming stops a doubled slash when the configured URL ends with "/".
            return new Uri(configuration.Url.TrimEnd('/') + "/" + indexPath.TrimStart('/'));
        }

        Uri GetPackageContentsUrl(StepPackageIdentifier identifier)
        {
            return new Uri($"{configuration.Url.TrimEnd('/')}/{identifier.Id.Trim('/')}/{identifier.Version.ToString().Trim('/')}/{downloadPath.TrimStart('/')}");
        }

        class IndexResource
        {
            /// <summary>
            /// With Required.Always, a catalog without a "packages" property fails deserialization
            /// instead of yielding an empty index.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            public Dictionary<string, IndexPackageResource> Packages { get; set; } = new();

            public IReadOnlyList<(StepPackageIdentifier identifier, ExpandoObject value)> ToStepPackageIndex(ILogger logger)
            {
                // Warnings are only logged here. The type filter below is what actually drops
                // entries, and a package with no versions simply contributes no items.
                WarnAboutMalformedEntries(logger);
                // Identifier creation throws if a key is not a valid id or semantic version.
                return this.Packages
                    .Where(package => package.Value.Type == stepPackageType)
                    .SelectMany(packageKvp => packageKvp.Value.Versions
                        .Select(versionKvp => (StepPackageIdentifier.Create(packageKvp.Key, versionKvp.Key), versionKvp.Value)))
                    .ToList();
            }

            private void WarnAboutMalformedEntries(ILogger logger)
            {
                foreach (var packageId in Packages
                             .Where(idPackageKvp => string.IsNullOrWhiteSpace(idPackageKvp.Value.Type))
                             .Select(idPackageKvp => idPackageKvp.Key))
                {
                    logger.Warning("Package {PackageId} has no type specified.", packageId);
                }

                foreach (var packageId in Packages
                             .Where(idPackageKvp => !idPackageKvp.Value.Versions.Any())
                             .Select(idPackageKvp => idPackageKvp.Key))
                {
                    logger.Warning("Package {PackageId} has no versions.", packageId);
                }
            }
        }

        class IndexPackageResource
        {
            /// <summary>
            /// Json.NET has no parameterless constructor to use here, so it calls this one and
            /// binds "type" by parameter name.
            /// </summary>
            public IndexPackageResource(string type)
            {
                Type = type;
            }

            public string Type { get; set; }

            /// <summary>
            /// If "versions" is null, the empty dictionary stays in place, so the Any() check in
            /// WarnAboutMalformedEntries never sees null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public Dictionary<string, ExpandoObject> Versions { get; set; } = new();
        }

        private class StepPackageFeedItem : IStepPackageFeedItem
        {
            private readonly Uri packageUrl;
            private readonly StepPackageMetadataReader metadataReader;
            private readonly IDictionary<string, object> individualVersionData;
            /// <summary>
            /// The downloaded bytes are cached only after the checksum passes. A failed download or
            /// mismatch leaves this null, so the next call downloads again.
            /// </summary>
            byte[]? content;
            private IOctopusHttpClientFactory httpClientFactory;

            public StepPackageFeedItem(
                StepPackageMetadataReader metadataReader,
                StepPackageIdentifier identifier,
                Uri packageUrl,
                IDictionary<string, object> individualVersionData,
                IOctopusHttpClientFactory httpClientFactory)
            {
                this.Identifier = identifier;
                this.packageUrl = packageUrl;
                this.metadataReader = metadataReader;
                this.individualVersionData = individualVersionData;
                this.httpClientFactory = httpClientFactory;
            }

            public StepPackageIdentifier Identifier { get; }

            public async Task<IResult<byte[]>> Content(CancellationToken cancellationToken = default)
            {
                if (content != null) return Result<byte[]>.Success(content);

                try
                {
                    var readContent = await httpClientFactory.CreateClient().GetByteArrayAsync(packageUrl, cancellationToken);

                    // A mismatch is reported as a failure and nothing is cached.
                    if (!PackageChecksumIsValid(readContent))
                        return Result<byte[]>.Failed($"Unable to verify checksum of step package {Identifier}.");

                    content = readContent;
                    return Result<byte[]>.Success(content);
                }
                catch (HttpRequestException e)
                {
                    return Result<byte[]>.Failed(e.Message);
                }
            }

            public async Task<IResult<IStepPackageMetadata>> Metadata(CancellationToken cancellationToken = default)
            {
                // Metadata embedded in the catalog avoids downloading the package at all.
                if (individualVersionData.ContainsKey("metadata"))
                {
                    return metadataReader.DeserializeMetadata(JObject.FromObject(individualVersionData["metadata"]));
                }

                // Without catalog metadata, the package is downloaded (or taken from the cache)
                // and its metadata is read from the zip bytes.
                return (await Content(cancellationToken)) switch
                {
                    IFailureResult failedContentResult =>
                        Result<IStepPackageMetadata>.Failed(failedContentResult.Errors),

                    ISuccessResult<byte[]> successfulContentResult =>
                        await metadataReader.ReadPackageMetadata(new MemoryStream(successfulContentResult.Value), cancellationToken),

                    var unexpected =>
                        throw new ArgumentOutOfRangeException($"Unexpected result type: {unexpected.GetType()}")
                };
            }

            /// <summary>
            /// Hashes the bytes with SHA-256 and writes the hash as uppercase hex. It then compares
            /// that hex to the version's "checksum" entry, ignoring case. A missing checksum leaves
            /// the value null, so the comparison is non-zero and the package is rejected.
            /// </summary>
            private bool PackageChecksumIsValid(byte[] packageContent)
            {
                using var hasher = SHA256.Create();
                var packageHash = hasher.ComputeHash(packageContent);
                var stringBuilder = new StringBuilder();
                foreach (var hashByte in packageHash)
                    stringBuilder.Append(hashByte.ToString("X2"));
                individualVersionData.TryGetValue("checksum", out var checksum);
                return StringComparer.OrdinalIgnoreCase.Compare(stringBuilder.ToString(), checksum) == 0;
            }
        }
    }
}
