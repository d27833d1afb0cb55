/*
 * Gathers the labels or annotations of one image version by reading its manifest, and for Docker
 * formats its config blob, from a registry's v2 API. The constructor fixes the repository path,
 * and ResolveLabels fetches the manifest for the version's tag, then branches on the manifest's
 * mediaType to collect labels. The two list formats merge entries with the first value for a key
 * winning. Each fetch goes through the injected client, using the feed's credentials and a base
 * path built by DetermineBasePath.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Docker;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Docker;

public class DockerImageLabelResolver
{
    /// <summary>
    /// The version whose string form is used as the manifest tag.
    /// </summary>
    private IVersion pvm;
    private readonly IDockerRegistryOAuthClient client;
    private readonly DockerFeed feed;
    private readonly string repository;

    private const string DockerManifestMediaType = "application/vnd.docker.distribution.manifest.v2+json";
    private const string DockerManifestListMediaType = "application/vnd.docker.distribution.manifest.list.v2+json";
    private const string OciImageIndexMediaType = "application/vnd.oci.image.index.v1+json";
    private const string OciImageManifestMediaType = "application/vnd.oci.image.manifest.v1+json";

    public DockerImageLabelResolver(
        IDockerRegistryOAuthClient client,
        DockerFeed feed,
        string packageId,
        IVersion version)
    {
        this.pvm = version;
        this.client = client;
        this.feed = feed;
        // Computed once here, so every manifest and blob request uses the same repository path.
        repository = GetRepository(packageId, feed);
    }

    //https://distribution.github.io/distribution/spec/manifest-v2-2
    public async Task<Dictionary<string, string>> ResolveLabels(CancellationToken cancellationToken)
    {
        // This guard also keeps DetermineBasePath from building a Uri out of an empty string.
        if (string.IsNullOrWhiteSpace(feed.FeedUri))
        {
            throw new ArgumentException($"Docker feed {feed.Name} uri is not set");
        }

        var labels = new Dictionary<string, string>();

        var tag = pvm.ToString();

        var manifest = await GetManifest(tag, cancellationToken);
        // GetStringValue throws when the manifest has no mediaType, so such a manifest never
        // reaches the switch.
        var mediaType = GetStringValue("mediaType", manifest);

        switch (mediaType)
        {
            case OciImageManifestMediaType:
                // A single OCI manifest yields its own annotations; the config blob is not
                // fetched.
                return manifest["annotations"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            case DockerManifestMediaType:
            {
                var containerConfigDigest = GetStringValue("config.digest", manifest);
                // A single Docker v2 manifest keeps its labels in the config blob, so one more
                // request fetches that blob by digest.
                return await ExtractLabelsFromDockerManifest(containerConfigDigest, cancellationToken);
            }
            case OciImageIndexMediaType:
                // For an OCI index only the annotations on each listed descriptor are merged; the
                // referenced manifests are not fetched.
                var ociManifests = manifest["manifests"] as JArray ?? new JArray();
                foreach (var ociManifest in ociManifests)
                {
                    foreach (var (key, value) in ociManifest["annotations"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>())
                    {
                        labels.TryAdd(key, value);
                    }
                }

                return labels;
            case DockerManifestListMediaType:
                // For a Docker manifest list, each platform entry costs two requests, its manifest
                // and then its config blob, and TryAdd keeps the first platform's value for a
                // repeated label.
                var manifests = manifest["manifests"] as JArray ?? new JArray();
                foreach (var subManifest in manifests)
                {
                    var digest = GetStringValue("digest", subManifest);
                    var subManifestContent = await GetManifest(digest, cancellationToken);
                    var containerConfigDigest = GetStringValue("config.digest", subManifestContent);
                    foreach (var (key, value) in await ExtractLabelsFromDockerManifest(containerConfigDigest,
                                 cancellationToken))
                    {
                        labels.TryAdd(key, value);
                    }
                }

                return labels;
            default:
                // Any other media type yields an empty dictionary rather than an error.
                return labels;
        }
    }

    private string GetStringValue(string path, JToken? obj)
    {
        // A missing path or a null token throws instead of returning null, e.g. "config.digest"
        // absent from a manifest.
        return obj?.SelectToken(path)?.Value<string>() ?? throw new InvalidOperationException("Failed to retrieve value for path: " + path);
    }

    private async Task<Dictionary<string, string>> ExtractLabelsFromDockerManifest(string containerConfigDigest, CancellationToken cancellationToken)
    {
        var labelsObject = await GetBlob(containerConfigDigest, cancellationToken);

        // Labels sit under config.Labels in the image config JSON; an image without labels gives
        // an empty dictionary.
        return labelsObject["config"]?["Labels"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// The parameter receives either a tag or a digest, since both address a manifest.
    /// </summary>
    private async Task<JObject> GetManifest(string digest, CancellationToken cancellationToken)
    {
        var headers = new Dictionary<string, IEnumerable<string>>
        {
            { "Accept", new[] {DockerManifestMediaType, DockerManifestListMediaType, OciImageIndexMediaType, OciImageManifestMediaType, "*/*"} }
        };

        var manifest = await this.client.Get(DetermineBasePath().AddPath($"manifests/{digest}"), feed.GetCredentials(), headers, cancellationToken);

        return JObject.Parse(manifest);
    }

    private async Task<JObject> GetBlob(string digest, CancellationToken cancellationToken)
    {
        var blob = await this.client.Get(DetermineBasePath().AddPath($"blobs/{digest}"), feed.GetCredentials(), cancellationToken);

        return JObject.Parse(blob);
    }

    private static string GetRepository(string packageId, DockerFeed feed)
    {
        // Single-name images get the official-image namespace unless the feed is an Azure
        // Container Registry, e.g. "nginx" becomes "library/nginx" while "myorg/app" is left as
        // is.
        return
            packageId.Contains('/') || feed.FeedType == FeedType.AzureContainerRegistry
                ? packageId
                : $"library/{packageId}";
    }

    private Uri DetermineBasePath()
    {
        var feedUri = feed.FeedUri ?? "";
        var baseUri = new Uri(feedUri);

        if (baseUri.Host.Equals("index.docker.io"))
        {
            baseUri = new Uri("https://registry-1.docker.io");
        }

        if (!feedUri.TrimEnd('/').EndsWith("/v2"))
        {
            baseUri = baseUri.AddPath("v2");
        }

        return baseUri.AddPath(repository ?? "");
    }
}
