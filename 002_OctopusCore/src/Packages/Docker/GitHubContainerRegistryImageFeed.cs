/*
 * Wraps another Docker registry image feed and forwards every operation to it unchanged except
 * search. Search becomes an exact lookup: the term must name a full owner/image path, its tags are
 * listed through the wrapped feed, and the highest version is returned as the only result.
 * Authentication and search-not-supported errors from that lookup are turned into a single
 * registry error asking the user to check the name, the credentials and their access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.Docker
{
    public class GitHubContainerRegistryImageFeed : IDockerRegistryImageFeed
    {
        /// <summary>
        /// The wrapped feed does all registry work; every member except SearchPackages passes
        /// straight through to it.
        /// </summary>
        private readonly IDockerRegistryImageFeed dockerFeed;

        public GitHubContainerRegistryImageFeed(IDockerRegistryImageFeed dockerFeed)
        {
            this.dockerFeed = dockerFeed;
        }

        public bool SupportsDownloadOnAgent => dockerFeed.SupportsDownloadOnAgent;
        public Uri FeedUri => dockerFeed.FeedUri;

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            // A term without a slash, such as "myimage", is rejected before any request is made;
            // "org/myimage" proceeds.
            if (!term.Contains('/'))
            {
                throw new DockerRegistryException("GitHub Container Registry only supports searching for a specific, fully-qualified image (eg user/image or organisation/image)");
            }

            try
            {
                // The term is used directly as the package id with default search options and the
                // wrapped feed's default paging, so only the first page of its versions is
                // considered.
                var (versions, _) = await dockerFeed.ListVersions(term, logger, new PackageVersionSearchOptions(), cancellationToken);

                // Sorts descending again and keeps one entry; an image with no matching tags
                // yields an empty array.
                var latestImage = versions
                    .OrderByDescending(p => p.Version)
                    .Take(1)
                    .Select(p => new PackageDescription
                    {
                        PackageId = p.PackageId,
                        Name = p.Title,
                        LatestVersion = p.Version
                    })
                    .ToArray();

                // The total is always 1, even when the array is empty.
                const int total = 1;
                return (latestImage, total);
            }
            catch (Exception ex) when (ex is DockerOAuthException or DockerRegistrySearchNotSupportedException)
            {
                // Other exception types pass through unchanged, and the caught exception is not
                // attached to the new one.
                throw new DockerRegistryException($"'{term}' could not be found. Please check that your credentials are correct, '{term}' exists in the registry, and the credentials you're using have access to read it.");
            }
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            return await dockerFeed.ListVersions(packageId, logger, searchOptions, cancellationToken, skip, take, includeReleaseNotes);
        }

        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            return await dockerFeed.GetNotes(packageId, version, logger, cancellationToken);
        }

        public IFeed GetConfiguration()
        {
            return dockerFeed.GetConfiguration();
        }

        public string GetDescription()
        {
            return dockerFeed.GetDescription();
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            return await dockerFeed.GetLatestVersionPerVersionRule(packageId, searchOptions, cancellationToken);
        }

        public bool VerifyEndpointVersion() => dockerFeed.VerifyEndpointVersion();

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId, IVersion version,
                                                                                 ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await dockerFeed.AdditionalVariables(packageId, version, taskLog, cancellationToken);
        }
    }
}
