/*
 * Presents project releases as a package feed, where each project is a package and its releases
 * are the versions. Searching counts and pages projects inside a unit of work, then gives each
 * project on the page its most recently assembled release as its latest version. Listing versions
 * loads one project's releases newest first, drops those that fail the search options, and pages
 * the rest in memory. Both release lookups find the project by id or name while holding the
 * persistence concurrency lock, and the notes lookup returns null when no release has exactly the
 * requested version.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.BuiltInReleaseFeed
{
    public class BuiltInReleaseRepository(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore,
        IDocumentStore<Model.Projects.Project, string> projectDocumentStore,
        IPersistenceConcurrencyLock persistenceLock)
        : IBuiltInReleaseRepository, IPackageFeed
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor = unitOfWorkExecutor;
        private readonly IDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore = releaseDocumentStore;
        private readonly IDocumentStore<Model.Projects.Project, string> projectDocumentStore = projectDocumentStore;
        private readonly IPersistenceConcurrencyLock persistenceLock = persistenceLock;

        public bool SupportsDownloadOnAgent => false;

        /// <summary>
        /// Builds the feed settings for the given space and feed id, using the built-in releases
        /// feed's fixed name and slug.
        /// </summary>
        public static Feed FeedConfiguration(SpaceId spaceId, FeedId id)
        {
            return new OctopusProjectFeed(
                spaceId,
                id,
                Feed.BuiltInReleasesByName.Value,
                Feed.BuiltInReleasesBySlug);
        }

        /// <summary>
        /// Always uses the default space and the built-in releases feed id, so the feed is
        /// described the same way whichever space a caller works in.
        /// </summary>
        public IFeed GetConfiguration() => FeedConfiguration(DefaultIdentifiers.DefaultSpaceId, Feed.BuiltInReleases);

        /// <summary>
        /// The description is just the configured feed name.
        /// </summary>
        public string GetDescription() => GetConfiguration().Name;

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term,
            ILogger logger,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30)
        {
            return await unitOfWorkExecutor.Execute(
                async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                {
                    var query = queryExecutor.Query<Model.Projects.Project>();
                    // A null, empty or whitespace term matches every project. Any other term must
                    // equal a project id exactly, so a search finds at most one project and never
                    // a partial match.
                    if (!string.IsNullOrWhiteSpace(term))
                    {
                        query = query.Where(p => p.Id == term);
                    }

                    // The count is taken before paging, so callers get the full number of matches.
                    // For example, 45 matching projects with skip 30 and take 30 return 15
                    // descriptions and a total of 45.
                    var totalResults = await query.CountAsync(ct);

                    // Ordering by id keeps pages stable, so consecutive skip values neither repeat
                    // nor miss a project.
                    var descriptions = await query
                        .OrderBy(p => p.Id)
                        .Skip(skip)
                        .Take(take)
                        .AsAsyncEnumerable(ct)
                        .Select(
                            async (project, innerCt) =>
                            {
                                // Runs a separate release query for each project on the page.
                                // Because the results are ordered newest assembled first, the
                                // first release is the latest one.
                                var latestRelease = await FetchLatestReleases(project.Id.ToProjectIdOrName(), innerCt);
                                var release = latestRelease.FirstOrDefault();
                                // A project with no releases is still listed, with a null
                                // LatestVersion.
                                var version = release is null ? null : VersionFactory.CreateSemanticVersion(release.Version);

                                return new PackageDescription
                                {
                                    PackageId = project.Id,
                                    Name = project.Name,
                                    LatestVersion = version
                                };
                            })
                        .ToArrayAsync(ct);

                    return (descriptions, totalResults);
                },
                cancellationToken,
                "SearchPackages");
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {
            // Loads every release of the project newest first and converts each one. Entries whose
            // version comes back null are dropped before the search options are checked. Paging
            // happens only after filtering.
            var packages = (await (await FetchLatestReleases(packageId.ToProjectIdOrName(), cancellationToken)).ToListAsync(cancellationToken))
                .Select(
                    release =>
                        new PackageVersion
                        {
                            PackageId = release.ProjectId.Value,
                            Published = release.Assembled,
                            ReleaseNotes = includeReleaseNotes ? release.ReleaseNotes : null,
                            Version = VersionFactory.CreateOctopusVersion(release.Version)
                        })
                .Where(package => package.Version != null && searchOptions.SatisfiesVersion(package.Version))
                .ToArray();

            // The total counts the filtered versions, not the page. For example, 10 matching
            // releases with skip 5 and take 30 return 5 versions and a total of 10.
            return (packages.Skip(skip).Take(take).ToArray(), packages.Length);
        }

        public async Task<PackageNotes?> GetNotes(string packageId,
            IVersion version,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // A missing release yields null rather than an exception, so callers must handle the
            // no-match case.
            var release = await LoadRelease(packageId.ToProjectIdOrName(), version, cancellationToken);
            if (release is null)
            {
                return null;
            }

            return new PackageNotes
            {
                Description = $"Release {release.Version}",
                Published = release.Assembled,
                ReleaseNotes = release.ReleaseNotes
            };
        }

        private async Task<Model.Projects.Release?> LoadRelease(ProjectIdOrName projectIdOrName,
            IVersion version,
            CancellationToken cancellationToken)
        {
            // The lock is held until this method returns, so it covers both the project lookup and
            // the release query.
            using var offsetGuard = await persistenceLock.AcquireAsync(cancellationToken);

            var project = await projectDocumentStore.ByIdOrName(projectIdOrName.Value, cancellationToken);

            // Compares the release's stored version text with version.ToString(), so the match
            // depends on both sides having exactly the same text.
            return await releaseDocumentStore
                .Query()
                .Where(r => r.ProjectId == project.Id.ToProjectId() && r.Version == version.ToString())
                .FirstOrDefaultAsync(cancellationToken);
        }

        private async Task<IQueryable<Model.Projects.Release>> FetchLatestReleases(ProjectIdOrName projectIdOrName,
            CancellationToken cancellationToken)
        {
            // The lock covers the project lookup and is released when this method returns. The
            // caller runs the returned query later.
            using var offsetGuard = await persistenceLock.AcquireAsync(cancellationToken);

            var project = await projectDocumentStore.ByIdOrName(projectIdOrName.Value, cancellationToken);

            // Ordering newest assembled first lets callers read the latest release with
            // FirstOrDefault.
            return releaseDocumentStore.Query()
                .Where(r => r.ProjectId == project.Id.ToProjectId())
                .OrderByDescending(r => r.Assembled);
        }
    }
}
