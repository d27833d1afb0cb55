/*
 * Returns one action template version as a resource, by asking ActionTemplateVersionFinder.Find
 * for the given id and version and mapping the match with ToActionTemplateResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetActionTemplateVersionRequestHandler : IHandleRequest<GetActionTemplateVersionRequest, GetActionTemplateVersionResponse>
{
    readonly ActionTemplateVersionFinder actionTemplateVersionFinder;

    public GetActionTemplateVersionRequestHandler(ActionTemplateVersionFinder actionTemplateVersionFinder)
    {
        this.actionTemplateVersionFinder = actionTemplateVersionFinder;
    }

    public async Task<GetActionTemplateVersionResponse> Handle(GetActionTemplateVersionRequest request, CancellationToken cancellationToken)
    {
        // There is no second attempt without a version, unlike the logo handler, so a missing
        // version is reported instead of being replaced by another.
        var actionTemplateVersion = await actionTemplateVersionFinder.Find(request.Id, request.Version, cancellationToken);

        // A null result becomes an EntityNotFoundException that names both the version and the id.
        if (actionTemplateVersion == null)
            throw new EntityNotFoundException($"Version'{request.Version}' of '{request.Id.Value}' action template doesn't exist.");

        return new GetActionTemplateVersionResponse(actionTemplateVersion.ToActionTemplateResource());
    }
}
