/*
 * Answers a mediator request for a single action template by id: the template is read from the
 * read-only document store and mapped to an action template resource for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetActionTemplateByIdRequestHandler : IHandleRequest<GetActionTemplateByIdRequest, GetActionTemplateByIdResponse>
{
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;

    public GetActionTemplateByIdRequestHandler(IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore)
    {
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
    }

    public async Task<GetActionTemplateByIdResponse> Handle(GetActionTemplateByIdRequest request, CancellationToken cancellationToken)
    {
        // The loaded template goes straight into ToActionTemplateResource with no null check here,
        // so any not-found handling depends on GetAsync itself.
        var page = await actionTemplateDocumentStore.GetAsync(request.Id, cancellationToken);

        return new(page.ToActionTemplateResource());
    }
}
