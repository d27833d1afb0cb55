/*
 * Builds fully qualified container image names of the form host/packageId:version, for both model
 * feeds and execution feeds. Both paths reduce to the same private helpers. A non-empty registry
 * path is used as the host segment; otherwise the segment is derived from the feed URI, and a null
 * URI throws with the feed's name.
 */
using System;
using Octopus.Core.ExecutionsV2.Feeds;
using Octopus.Core.Model.NuGet;

namespace Octopus.Core.Model.Docker
{
    public static class DockerImageNaming
    {
        public static string GetFullyQualifiedImageName(DockerFeed feed, string packageId, string packageVersion)
        {
            return GetFullyQualifiedImageName(GetRegistryHostSegment(feed), packageId, packageVersion);
        }

        public static string GetFullyQualifiedImageName(ExecutionsDockerFeed feed, string packageId, string packageVersion)
        {
            return GetFullyQualifiedImageName(GetRegistryHostSegment(feed), packageId, packageVersion);
        }

        private static string GetFullyQualifiedImageName(string registryHostSegment, string packageId, string packageVersion)
        {
            // Example: host segment "reg:5000", package "team/app" and version "1.2" give
            // "reg:5000/team/app:1.2".
            return $"{registryHostSegment}/{packageId}:{packageVersion}";
        }

        /// <summary>
        /// Returns the host portion of the URI for use in a fully qualified docker image name
        /// </summary>
        /// <example>`myfeed.mycompany.com/myimage`</example>
        public static string GetRegistryHostSegment(IContainerRegistryFeed feed)
        {
            // Feeds that are not DockerFeed supply no registry path, so their host segment always
            // comes from FeedUri.
            return GetRegistryHostSegment((feed as DockerFeed)?.RegistryPath, feed.FeedUri, feed.Name);
        }

        /// <summary>
        /// Returns the host portion of the URI for use in a fully qualified docker image name
        /// </summary>
        /// <example>`myfeed.mycompany.com/myimage`</example>
        public static string GetRegistryHostSegment(ExecutionsDockerFeed feed)
        {
            return GetRegistryHostSegment(feed.RegistryPath, feed.FeedUri, feed.Name);
        }

        static string GetRegistryHostSegment(string? registryPath, string? feedUri, string feedName)
        {
            var host = registryPath;
            if (string.IsNullOrEmpty(host))
                host = GetRegistryHostSegment(feedUri ?? throw new Exception("Docker feed '" + feedName + "' uri is null"));
            return host;
        }

        static string GetRegistryHostSegment(string uris)
        {
            var uri = new Uri(uris);
            var host = uri.Host;

            // The path of the URI is dropped, and only port 443 is omitted. An http URI with no
            // explicit port yields "host:80", and an https URI on port 5000 yields "host:5000".
            if (uri.Port != 443)
                host = $"{host}:{uri.Port}";
            return host;
        }
    }
}
