/*
 * Returns the newest stable and newest pre-release version of a process template, but only when
 * the template is shared to the requesting space. Handle runs the sharing check first, and that
 * check throws when no share matches. Only after it passes are versions read, through a store
 * raised to all permissions, so template consumers without platform hub view rights still get a
 * summary. The summary comes from two separate queries on the same slug.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Linq;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateVersionSummaryBffRequestHandler(IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
                                                                IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore) : IHandleRequest<GetProcessTemplateVersionSummaryBffRequest,
    GetProcessTemplateVersionSummaryBffResponse>
{
    public async Task<GetProcessTemplateVersionSummaryBffResponse> Handle(GetProcessTemplateVersionSummaryBffRequest request, CancellationToken cancellationToken)
    {
        await EnsureSharedToSpace(request.Slug, request.SpaceId, cancellationToken);
        
        // The raised permissions cover only this version read, which happens after the share check
        // has already passed for this space.
        var store = processTemplateVersionDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView");
        var summary = await GetProcessTemplateVersionSummary(request.Slug, store, cancellationToken);
        
        return new GetProcessTemplateVersionSummaryBffResponse(summary);
    }

    async Task<ProcessTemplateVersionSummary> GetProcessTemplateVersionSummary(string slug, IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> store, CancellationToken cancellationToken)
    {
        // Sorting by PublishedDate descending and taking the first match gives the most recently
        // published stable version, or null when the slug has none.
        var latestStableVersion = await store.Query()
                                             .OrderByDescending(pt => pt.PublishedDate)
                                             .Where(pt => pt.ProcessTemplate.Slug == slug &&
                                                          !pt.IsPreRelease)
                                             .FirstOrDefaultAsync(cancellationToken);

        // Same query with the pre-release filter flipped, so the two results never hold the same
        // version.
        var latestPreReleaseVersion = await store.Query()
                                                 .OrderByDescending(pt => pt.PublishedDate)
                                                 .Where(pt => pt.ProcessTemplate.Slug == slug &&
                                                              pt.IsPreRelease)
                                                 .FirstOrDefaultAsync(cancellationToken);

        // True only when no stable version exists but a pre-release does. For example, stable null
        // and pre-release present gives true; both null gives false, and then both version strings
        // in the summary are null too.
        var isOnlyPreRelease = latestStableVersion == null && latestPreReleaseVersion != null;
        return new ProcessTemplateVersionSummary(slug, latestPreReleaseVersion?.Version, latestStableVersion?.Version, isOnlyPreRelease);
    }

    /// <summary>
    /// A share matches when its slug equals the requested slug and it is either shared to all
    /// spaces or lists this space id; one match is enough. The share store is raised as well, so
    /// the check does not depend on the caller's own rights.
    /// </summary>
    async Task EnsureSharedToSpace(string slug, SpaceId spaceId, CancellationToken cancellationToken)
    {
        var store = processTemplateShareDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView");
        var spaceSharingTemplate = await store.Query()
                                              .Where(st => st.ProcessTemplateSlug == slug && (st.SharedToAllSpaces || st.Spaces.Any(s => s.SpaceId == spaceId)))
                                              .AnyAsync(cancellationToken);

        // An unshared template is reported as not found rather than returning an empty summary.
        if (!spaceSharingTemplate) throw new EntityNotFoundException("The requested process template is not shared to the current space. Please select another template");
    }
}
