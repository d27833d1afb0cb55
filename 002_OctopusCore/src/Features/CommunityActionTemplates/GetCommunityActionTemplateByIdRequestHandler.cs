/*
 * Loads one community action template by id through the read-only document store and returns it
 * mapped to a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.CommunityActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    public class GetCommunityActionTemplateByIdRequestHandler : IHandleRequest<GetCommunityActionTemplateByIdRequest, GetCommunityActionTemplateByIdResponse>
    {
        readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplates;

        public GetCommunityActionTemplateByIdRequestHandler(IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplates)
        {
            this.communityActionTemplates = communityActionTemplates;
        }

        public async Task<GetCommunityActionTemplateByIdResponse> Handle(GetCommunityActionTemplateByIdRequest request, CancellationToken cancellationToken)
        {
            // The parentheses make ToCommunityActionTemplateResource apply to the loaded template
            // rather than to the task; the handler makes no check of its own on the loaded value
            // before mapping it.
            var communityActionTemplateResource = (await communityActionTemplates.GetAsync(request.Id, cancellationToken)).ToCommunityActionTemplateResource();
            return new GetCommunityActionTemplateByIdResponse(communityActionTemplateResource);
        }
    }
}
