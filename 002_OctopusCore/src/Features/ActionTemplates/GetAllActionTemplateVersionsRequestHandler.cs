/*
 * Lists every stored version of an action template plus the current template itself, mapped to
 * resources. Versions are found by matching their LatestActionTemplateId against the requested id,
 * and the current template is added last when it exists.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Mapping;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetAllActionTemplateVersionsRequestHandler : IHandleRequest<GetAllActionTemplateVersionsRequest, GetAllActionTemplateVersionsResponse>
{
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore;

    public GetAllActionTemplateVersionsRequestHandler(
        IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore)
    {
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore;
    }

    public async Task<GetAllActionTemplateVersionsResponse> Handle(GetAllActionTemplateVersionsRequest request, CancellationToken cancellationToken)
    {
        // AsEnumerable ends the store query before the cast, and Cast<IActionTemplate> lets the
        // same list also hold the ActionTemplate added below.
        var actionTemplateVersions = actionTemplateVersionDocumentStore.Query()
            .Where(z => z.LatestActionTemplateId == request.Id.Value)
            .AsEnumerable()
            .Cast<IActionTemplate>()
            .ToList();

        var actionTemplate = await actionTemplateDocumentStore.GetOrNullAsync(request.Id.Value, cancellationToken);
        // A missing current template is not an error: the result then holds only the versions, or
        // is empty if there are no versions either.
        if (actionTemplate != null)
            actionTemplateVersions.Add(actionTemplate);

        var results = actionTemplateVersions
            .Select(z => z.ToActionTemplateResource())
            .ToArray();

        return new GetAllActionTemplateVersionsResponse(results);
    }
}
