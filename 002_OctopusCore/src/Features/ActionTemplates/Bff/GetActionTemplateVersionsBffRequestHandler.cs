/*
 * Lists the version numbers of an action template. It queries stored versions whose
 * LatestActionTemplateId matches the id, sorted ascending, then appends the current template's own
 * version. For example, stored versions 2, 0 and 1 with a current version of 3 give [0, 1, 2, 3].
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates.Bff;

public class GetActionTemplateVersionsBffRequestHandler(
    IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
    IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore)
    : IHandleRequest<GetActionTemplateVersionsBffRequest, GetActionTemplateVersionsBffResponse>
{
    public async Task<GetActionTemplateVersionsBffResponse> Handle(GetActionTemplateVersionsBffRequest request, CancellationToken cancellationToken)
    {
        var actionTemplateVersions = await actionTemplateVersionDocumentStore
            .Query()
            .Where(z => z.LatestActionTemplateId == request.Id.Value)
            .Select(z => z.Version)
            .OrderBy(v => v)
            .ToListAsync(cancellationToken);

        var actionTemplate = await actionTemplateDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        // The current version is appended without re-sorting, so the array is ascending only when
        // it is at least as high as every stored version.
        actionTemplateVersions.Add(actionTemplate.Version);

        return new GetActionTemplateVersionsBffResponse([.. actionTemplateVersions]);
    }
}
