/*
 * Answers a request for the most recent execution record of one project trigger. It asks the
 * read-only execution store for the latest entry under the request's trigger ID and maps that
 * entry to a resource for the response. When the store returns null, it throws
 * EntityNotFoundException rather than returning an empty response.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers.Bff.Mapping;
using Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTriggers.Bff;

public class GetProjectTriggerLastExecutionByIdBffRequestHandler(
    IReadOnlyDocumentStore<ProjectTriggerExecution, string> projectTriggerExecutionStore)
    : IHandleRequest<GetProjectTriggerLastExecutionByIdBffRequest, GetProjectTriggerLastExecutionByIdBffResponse>
{
    public async Task<GetProjectTriggerLastExecutionByIdBffResponse> Handle(
        GetProjectTriggerLastExecutionByIdBffRequest request, CancellationToken cancellationToken)
    {
        var execution = await projectTriggerExecutionStore.TryGetLatestByProjectTriggerId(request.Id, cancellationToken);

        if (execution is null)
        {
            // The trigger ID appears both in the message text and as structured ProjectTriggerId
            // data on the exception, alongside the execution entity type.
            throw new EntityNotFoundException("Unable to find any trigger execution data for the trigger with ID  '" + request.Id.Value + "'.")
                .WithEntityType<ProjectTriggerExecution>()
                .WithData("ProjectTriggerId", request.Id.Value);
        }

        return new GetProjectTriggerLastExecutionByIdBffResponse(execution.ToProjectTriggerExecutionResource());
    }
}
