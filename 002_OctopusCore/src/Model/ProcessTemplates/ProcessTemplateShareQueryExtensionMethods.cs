/*
 * Queries the stored shares on behalf of process template consumers in a space. Both queries run
 * with all permissions, and both apply the same rule as IsSharedToSpace: the template is shared to
 * all spaces, or it has an entry for the given space.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProcessTemplates;

public static class ProcessTemplateShareQueryExtensionMethods
{
    public static async Task<bool> GetIsSharedToSpace(this IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> documentStore, string slug,
        SpaceId spaceId,
        CancellationToken cancellationToken)
    {
        // True if the record for this slug matches the rule; a slug with no record yields false.
        return await documentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            .Where(st => st.ProcessTemplateSlug == slug && (st.SharedToAllSpaces || st.Spaces.Any(s => s.SpaceId == spaceId)))
            .AnyAsync(cancellationToken);
    }

    public static async Task<List<string>> GetSharedProcessTemplateSlugs(this IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> documentStore,
        SpaceId spaceId,
        CancellationToken cancellationToken)
    {
        // Lists the slugs visible to the space, each at most once because of the unique slug
        // constraint.
        return await documentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            .Where(st => st.SharedToAllSpaces || st.Spaces.Any(s => s.SpaceId == spaceId))

            .Select(st => st.ProcessTemplateSlug)
            .ToListAsync(cancellationToken);
    }
}
