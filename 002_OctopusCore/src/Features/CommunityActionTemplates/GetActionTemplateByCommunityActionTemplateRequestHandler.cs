/*
 * Answers a request for the installed action template linked to a given community template id. It
 * queries the document store for the requested space, or the default space when the request names
 * none, and takes the first template whose CommunityActionTemplateId matches. The match is mapped
 * to a resource for the response, and no match raises EntityNotFoundException.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CommunityActionTemplates;

/// <summary>
/// Returns the installed template linked to a community template, read with the caller's permissions.
/// </summary>
public class GetActionTemplateByCommunityActionTemplateRequestHandler : IHandleRequest<GetActionTemplateByCommunityActionTemplateRequest, GetActionTemplateByCommunityActionTemplateResponse>
{
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly ISpaceContextSwitcher spaceContextSwitcher;

    public GetActionTemplateByCommunityActionTemplateRequestHandler(IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore, ISpaceContextSwitcher spaceContextSwitcher)
    {
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.spaceContextSwitcher = spaceContextSwitcher;
    }

    public async Task<GetActionTemplateByCommunityActionTemplateResponse> Handle(GetActionTemplateByCommunityActionTemplateRequest request, CancellationToken cancellationToken)
    {
        // A null space id falls back to DefaultIdentifiers.DefaultSpaceId, not to whatever space
        // is current.
        var spaceId = request.ActionTemplateSpaceId ?? DefaultIdentifiers.DefaultSpaceId;
        // Compares against request.Id.Value, the raw value inside the typed id; FirstOrDefault
        // returns null when nothing matches, which the check below turns into a not-found error.
        var actionTemplate = await actionTemplateDocumentStore
            .ForSpace(spaceId)
            .Query()
            .Where(t => t.CommunityActionTemplateId == request.Id.Value)
            .FirstOrDefaultAsync(cancellationToken);

        if (actionTemplate == null)
        {
            throw new EntityNotFoundException(
                $"Action Template in space '{request.ActionTemplateSpaceId}' for Community Action Template with ID '{request.Id}' was not found.");
        }

        // Only the mapped resource leaves the handler, not the stored ActionTemplate.
        return new GetActionTemplateByCommunityActionTemplateResponse(actionTemplate.ToActionTemplateResource());
    }
}
