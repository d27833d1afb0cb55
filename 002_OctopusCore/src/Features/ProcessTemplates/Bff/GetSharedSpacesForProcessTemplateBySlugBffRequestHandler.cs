/*
 * Reports which spaces a process template is shared to, looked up by slug. The first share record
 * for the slug yields its space ids and its SharedToAllSpaces flag. A missing record yields no
 * spaces and false. The share store is queried as injected, without the AsUserWithAllPermissions
 * wrapper used by the shared-versions handler.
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
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class GetSharedSpacesForProcessTemplateBySlugBffRequestHandler : IHandleRequest<GetSharedSpacesForProcessTemplateBySlugBffRequest, GetSharedSpacesForProcessTemplateBySlugBffResponse>
    {
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        public GetSharedSpacesForProcessTemplateBySlugBffRequestHandler(
            BlueprintsFeatureToggle blueprintsFeatureToggle,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<GetSharedSpacesForProcessTemplateBySlugBffResponse> Handle(GetSharedSpacesForProcessTemplateBySlugBffRequest request,
            CancellationToken cancellationToken)
        {
            var isBlueprintsEnabled = await blueprintsFeatureToggle.IsEnabled(cancellationToken);

            if (!isBlueprintsEnabled)
                throw new EntityNotFoundException("Blueprints toggle");

            // Only the first record matching the slug is read, so any further records for the same
            // slug are ignored.
            var sharedTemplates = await processTemplateShareDocumentStore.Query().FirstOrDefaultAsync(pts => pts.ProcessTemplateSlug == request.Slug, cancellationToken);
            // An unknown slug and a template that was never shared both produce an empty array
            // with false, with no error raised.
            if (sharedTemplates is null)
                return new GetSharedSpacesForProcessTemplateBySlugBffResponse(new SpaceId[0], false);

            // The Spaces list is returned as stored even when SharedToAllSpaces is true, so
            // callers must check the flag before relying on the list.
            return new GetSharedSpacesForProcessTemplateBySlugBffResponse(sharedTemplates.Spaces.Select(s => s.SpaceId).ToArray(), sharedTemplates.SharedToAllSpaces);
        }
    }
}
