/*
 * Resolves a slug plus a version mask to one published process template version. The mask is
 * normalised by UpgradeConstraint, and the literal "prerelease" selects the newest prerelease. Any
 * other mask is matched as a prefix of stable version strings.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.ProcessTemplates
{
    public static class ProcessTemplateVersionQueryExtensionMethods
    {
        public static async Task<ProcessTemplateVersion?> GetLatestByVersionMaskOrDefault(
            this IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> documentStore,
            string slug,
            string versionMask,
            CancellationToken cancellationToken,
            bool applyUserWithAllPermissions = true)
        {
            var queryableVersionMask = UpgradeConstraint.Create(versionMask).TransformForQuery();

            // The elevated store is used by default so consumers can resolve templates; passing
            // false keeps the caller's permissions.
            var query = (applyUserWithAllPermissions
                    ? documentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                    : documentStore)
                .Query()
                .OrderByDescending(pt => pt.PublishedDate)
                .Where(pt => pt.ProcessTemplate.Slug == slug);

            if (queryableVersionMask == "prerelease")
                return await query
                    .Where(v => v.IsPreRelease)
                    .FirstOrDefaultAsync(cancellationToken); // for prerelease we just grab the latest prerelease version

            // Because results are ordered by PublishedDate descending, the most recently published
            // match wins even if an older publish has a higher version number.
            return await query
                .Where(v => !v.IsPreRelease && v.Version.StartsWith(queryableVersionMask))
                .FirstOrDefaultAsync(cancellationToken);
        }
    }
}
