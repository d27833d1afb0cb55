/*
 * Looks up stored project template versions, running every query as a user with all permissions.
 * Exact lookups turn a slug and version into a version id, or throw when none matches. The
 * "latest" lookups share one query ordered by PublishedDate descending. They filter it to stable
 * versions, to pre-release versions or to stable versions under a prefix mask, and take the first
 * row. Latest therefore means most recently published, not highest version number.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ProjectTemplateVersionService
    {
        private readonly IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore;
        
        public ProjectTemplateVersionService(IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore)
        {
            this.projectTemplateVersionDocumentStore = projectTemplateVersionDocumentStore;
        }

        /// <summary>
        /// Throws EntityNotFoundException naming the slug and version when no stored version
        /// matches exactly; otherwise it returns without a value.
        /// </summary>
        public async Task EnsureVersionExists(ProjectTemplateVersionIdentifier id, CancellationToken cancellationToken)
        {
            if (await ResolveVersionIdFromVersionString(id, cancellationToken) is null)
            {
                throw new EntityNotFoundException($"Could not find the Project Template {id.Slug}, with version {id.Version}.");
            }
        }
        
        /// <summary>
        /// Matches the slug value and the exact version, then returns the first match's Id, or null
        /// when nothing matches, through the null-conditional.
        /// </summary>
        public async Task<ProjectTemplateVersionId> ResolveVersionIdFromVersionString(ProjectTemplateVersionIdentifier id, CancellationToken cancellationToken)
        {
            return (await projectTemplateVersionDocumentStore.AsUserWithAllPermissions("Project template version resolution")
                    .Query()
                    .Where(v => v.ProjectTemplate.Slug.Value == id.Slug.Value)
                    .Where(v => v.Version == id.Version)
                .FirstOrDefaultAsync(cancellationToken))?.Id;
        }

        /// <summary>
        /// The ordering comes before the slug filter, but both compose into one query, so callers
        /// get that slug's versions newest-published first; nothing runs until a caller
        /// materialises it.
        /// </summary>
        IQueryable<ProjectTemplateVersion> GetVersionsOrderedByPublishDesc(ProjectTemplateSlug slug)
        {
            return projectTemplateVersionDocumentStore.AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(v => v.PublishedDate)
                .Where(v => v.ProjectTemplate.Slug.Value == slug.Value);
        }

        public async Task<ProjectTemplateVersion?> ResolveLatestVersionByMask(
            ProjectTemplateSlug projectTemplateSlug,
            UpgradeConstraint upgradeConstraint,
            CancellationToken cancellationToken)
        {
            var queryableVersions = GetVersionsOrderedByPublishDesc(projectTemplateSlug);

            // PreRelease skips the mask entirely and returns the most recently published
            // pre-release, whatever its version number.
            if (upgradeConstraint == UpgradeConstraint.PreRelease)
            {
                return await queryableVersions
                    .Where(v => v.IsPreRelease)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            // Stable versions match by string prefix of the version; TransformForQuery keeps the
            // trailing dot, so a mask like "1." matches "1.4" but not "10.0".
            var queryableVersionMask = upgradeConstraint.TransformForQuery();

            // Rows stay in publish order, so if 1.5 was published before 1.2, mask "1." yields
            // 1.2; the result is null when no stable version matches.
            return await queryableVersions
                .Where(v => !v.IsPreRelease && v.Version.ToString().StartsWith(queryableVersionMask))
                .FirstOrDefaultAsync(cancellationToken);
        }

        public async Task<ProjectTemplateVersion?> GetLatestStableVersion(ProjectTemplateSlug slug, CancellationToken cancellationToken)
        {
            return await GetVersionsOrderedByPublishDesc(slug)
                .Where(v => !v.IsPreRelease)
                .FirstOrDefaultAsync(cancellationToken);
        }

        public async Task<ProjectTemplateVersion?> GetLatestPreReleaseVersion(ProjectTemplateSlug slug, CancellationToken cancellationToken)
        {
            return await GetVersionsOrderedByPublishDesc(slug)
                .Where(v => v.IsPreRelease)
                .FirstOrDefaultAsync(cancellationToken);
        }
    }
}
