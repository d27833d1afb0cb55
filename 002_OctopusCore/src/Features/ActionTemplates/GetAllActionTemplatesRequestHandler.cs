/*
 * Returns all action templates as resources, sorted by name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Mapping;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetAllActionTemplatesRequestHandler : IHandleRequest<GetAllActionTemplatesRequest, GetAllActionTemplatesResponse>
{
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplates;

    public GetAllActionTemplatesRequestHandler(
        IReadOnlyDocumentStore<ActionTemplate, string> actionTemplates)
    {
        this.actionTemplates = actionTemplates;
    }

    public async Task<GetAllActionTemplatesResponse> Handle(GetAllActionTemplatesRequest request, CancellationToken cancellationToken)
    {
        // The whole store is loaded with ToListAsync first, then mapped and sorted in memory, so
        // ordering uses the mapped resource Name and the default string comparer; an empty store
        // gives an empty array.
        var results =
            (await actionTemplates.Query().ToListAsync(cancellationToken))
            .Select(t => t.ToActionTemplateResource())
            .OrderBy(x => x.Name)
            .ToArray();

        return new GetAllActionTemplatesResponse(results);
    }
}
