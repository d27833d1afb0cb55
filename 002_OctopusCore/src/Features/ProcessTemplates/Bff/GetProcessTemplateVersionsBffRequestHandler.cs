/*
 * Returns one page of the versions of a process template, matched by slug, ordered newest
 * published first. Each version is mapped to a resource by the injected creator. No share check is
 * made, and the store is queried as given.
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

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class GetProcessTemplateVersionsBffRequestHandler : IHandleRequest<GetProcessTemplateVersionsBffRequest, GetProcessTemplateVersionsBffResponse>
    {
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator;

        public GetProcessTemplateVersionsBffRequestHandler(
            BlueprintsFeatureToggle blueprintsFeatureToggle,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator)
        {
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.processTemplateVersionResourceCreator = processTemplateVersionResourceCreator;
        }

        public async Task<GetProcessTemplateVersionsBffResponse> Handle(GetProcessTemplateVersionsBffRequest request, CancellationToken cancellationToken)
        {
            var isBlueprintsEnabled = await blueprintsFeatureToggle.IsEnabled(cancellationToken);

            // Unlike some handlers here, this not-found error carries the message "Blueprints
            // toggle".
            if (!isBlueprintsEnabled)
                throw new EntityNotFoundException("Blueprints toggle");
            // Ordering by PublishedDate before Skip and Take makes paging count from the newest.
            // For example, Skip 10 with Take 5 returns the 11th to 15th newest. An unknown slug,
            // or a Skip past the end, yields an empty array.
            var versions = await processTemplateVersionDocumentStore.Query().Where(v => v.ProcessTemplate.Slug == request.Slug)
                .OrderByDescending(v => v.PublishedDate)
                .Skip(request.Skip)
                .Take(request.Take).ToListAsync(cancellationToken);

            // Versions are mapped to resources only after the query has been materialized.
            return new GetProcessTemplateVersionsBffResponse(versions.Select(processTemplateVersionResourceCreator.Create).ToArray());
        }
    }
}
