/*
 * Handles a SCIM delete-group request: it counts the request, deletes the matching team through
 * the mediator and returns an empty response.
 */
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Teams;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;

internal class DeleteGroupCommandHandler : ScimHandleCommand<DeleteGroupCommand, DeleteGroupResponse>
{
    readonly IMediator mediator;
    readonly MetricsScimApiMetricCollector apiMetricCollector;

    public DeleteGroupCommandHandler(IMediator mediator, IScimProviderConfiguration scimProviderConfiguration, MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.mediator = mediator;
        this.apiMetricCollector = apiMetricCollector;
    }

    public override async Task<DeleteGroupResponse> HandleCore(DeleteGroupCommand command, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementDeleteRequestCount();

        // A group id equal to Team.EveryoneTeamId, compared ignoring case, gets a not-found error
        // and is not deleted. The get handlers also hide this team.
        if (command.GroupId.Equals(Team.EveryoneTeamId, StringComparison.OrdinalIgnoreCase)) throw new EntityNotFoundException();
        await mediator.Do<DeleteTeamCommand, DeleteTeamResponse>(new DeleteTeamCommand(command.GroupId.ToTeamId()), cancellationToken);

        var deleteGroupResponse = new DeleteGroupResponse();
        return deleteGroupResponse;
    }
}
