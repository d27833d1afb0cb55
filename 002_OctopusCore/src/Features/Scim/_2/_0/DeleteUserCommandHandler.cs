/*
 * Handles a SCIM delete-user request: it counts the request and forwards the user id to the core
 * DeleteUserCommand through the mediator.
 */
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;

internal class DeleteUserCommandHandler : ScimHandleCommand<DeleteUserCommand, DeleteUserResponse>
{
    readonly IMediator mediator;
    readonly MetricsScimApiMetricCollector apiMetricCollector;

    public DeleteUserCommandHandler(IMediator mediator, IScimProviderConfiguration scimProviderConfiguration, MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.mediator = mediator;
        this.apiMetricCollector = apiMetricCollector;
    }

    public override async Task<DeleteUserResponse> HandleCore(DeleteUserCommand request, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementDeleteRequestCount();

        // The SCIM and core commands share a name, so the core types are written with their
        // Users.MessageContracts prefix. Any exception from the core delete propagates unchanged
        // because nothing here catches it.
        await mediator.Do<Users.MessageContracts.DeleteUserCommand, Users.MessageContracts.DeleteUserResponse>(new Users.MessageContracts.DeleteUserCommand(request.UserId), cancellationToken);

        var deleteGroupResponse = new DeleteUserResponse();
        return deleteGroupResponse;
    }
}
