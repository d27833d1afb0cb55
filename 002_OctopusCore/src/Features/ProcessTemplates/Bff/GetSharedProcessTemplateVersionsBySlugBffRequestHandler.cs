/*
 * Lists the versions of a process template that a consuming space may use. It reads the template's
 * share record and returns an empty list when there is none, or when the record neither covers all
 * spaces nor names the requesting space. Otherwise it queries that template's versions, newest
 * first, optionally excluding pre-releases. Both store reads go through AsUserWithAllPermissions
 * with a reason saying consumers don't need PlatformHubView. Which spaces see versions is
 * therefore decided by the share record.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using ProcessTemplateVersionResource = Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts.ProcessTemplateVersionResource;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class GetSharedProcessTemplateVersionsBySlugBffRequestHandler : IHandleRequest<GetSharedProcessTemplateVersionsBySlugBffRequest, GetSharedProcessTemplateVersionsBySlugBffResponse>
    {
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;
        readonly ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator;

        public GetSharedProcessTemplateVersionsBySlugBffRequestHandler(
            BlueprintsFeatureToggle blueprintsFeatureToggle,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore,
            ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator)
        {
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
            this.processTemplateVersionResourceCreator = processTemplateVersionResourceCreator;
        }

        public async Task<GetSharedProcessTemplateVersionsBySlugBffResponse> Handle(GetSharedProcessTemplateVersionsBySlugBffRequest request,
            CancellationToken cancellationToken)
        {
            var isBlueprintsEnabled = await blueprintsFeatureToggle.IsEnabled(cancellationToken);

            if (!isBlueprintsEnabled)
                throw new EntityNotFoundException("Blueprints toggle");

            // Despite the variable name, this holds at most one share record: the first whose
            // ProcessTemplateSlug equals the requested slug, or null.
            var allSharedTemplates = await processTemplateShareDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query().FirstOrDefaultAsync(pts => pts.ProcessTemplateSlug == request.ProcessTemplateSlug, cancellationToken);

            // A missing share record yields an empty array rather than a not-found error.
            if (allSharedTemplates is null)
                return new GetSharedProcessTemplateVersionsBySlugBffResponse(new ProcessTemplateVersionResource[0]);
            // Example: with SharedToAllSpaces false and Spaces [Spaces-1, Spaces-2], a request
            // from Spaces-3 gets an empty array. With SharedToAllSpaces true, the Spaces list is
            // not consulted at all.
            if (!allSharedTemplates.SharedToAllSpaces && !allSharedTemplates.Spaces.Select(s => s.SpaceId).Contains(request.SpaceId))
            {
                return new GetSharedProcessTemplateVersionsBySlugBffResponse(new ProcessTemplateVersionResource[0]);
            }
            // The query is composed here but only executed by ToListAsync below, so the
            // pre-release filter can still be appended.
            var processTemplateVersions = processTemplateVersionDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query().Where(v => v.ProcessTemplate.Slug == request.ProcessTemplateSlug);
            // Pre-release versions are dropped only when IncludePreRelease is false; otherwise
            // they stay in the result.
            if (request.IncludePreRelease == false)
            {
                processTemplateVersions = processTemplateVersions.Where(v => !v.IsPreRelease);
            }
            // Every row already matches the slug the share record was found by. The slug filter
            // and slug ordering therefore leave the set unchanged, and ThenByDescending on
            // PublishedDate decides the order.
            var allSharedTemplateVersions = await processTemplateVersions
                .Where(pt => allSharedTemplates.ProcessTemplateSlug == pt.ProcessTemplate.Slug)
                .OrderBy(v => v.ProcessTemplate.Slug)
                .ThenByDescending(v => v.PublishedDate)
                .ToListAsync(cancellationToken);

            return new GetSharedProcessTemplateVersionsBySlugBffResponse(allSharedTemplateVersions
                .Select(processTemplateVersionResourceCreator.Create).ToArray());
        }
    }
}
