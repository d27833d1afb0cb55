/*
 * Looks up the sharing record for one process template by slug and turns it into the space list
 * and shared-to-all flag that the response carries. When no record exists, the result reads as not
 * shared: an empty space list and false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateSharingConfigurationRequestHandler : IHandleRequest<GetProcessTemplateSharingConfigurationRequest, GetProcessTemplateSharingConfigurationResponse>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        public GetProcessTemplateSharingConfigurationRequestHandler(IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<GetProcessTemplateSharingConfigurationResponse> Handle(GetProcessTemplateSharingConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The store is queried by slug rather than by share id, so only the first matching
            // record is used if more than one carries the same slug.
            var existingConfig = await processTemplateShareDocumentStore.Query()
                .FirstOrDefaultAsync(pts => pts.ProcessTemplateSlug == request.Slug, cancellationToken);

            // A missing record is a normal outcome, not an error, so no exception is thrown here.
            if (existingConfig == null)
            {
                return new(Array.Empty<CalvaDor.MessageContracts.Features.Spaces.SpaceId>(), false);
            }

            // Only the space ids are copied out of each space entry.
            return new(existingConfig.Spaces.Select(s => s.SpaceId).ToArray(), existingConfig.SharedToAllSpaces);
        }
    }
}
