/*
 * Publishes the target-discovery-executed event through the mediator inside a unit of work. It
 * returns a successful result with a null value, so the step's completed outcome carries no extra
 * message. The cancellation wrapper passed in reaches the publish call as its operation token.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;

public class ServiceBasedTargetDiscoveryExecutedEventRaiser : ITargetDiscoveryExecutedEventRaiser
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedTargetDiscoveryExecutedEventRaiser(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<Result<IEvent>> RaiseTargetDiscoveryExecutedEvent(string actionId, DeploymentId deploymentId,
        RunbookRunId runbookRunId, string actionHandlerDeploymentTargetTypeId, string actionType,
        string authenticationType, string authenticationMethod, UserId userId, IExecutionCancellation executionCancellation)
    {
        // CreateAsync runs the callback with the cancellation wrapper. The unit of work then hands
        // a mediator and a token to the inner delegate, which publishes with that token.
        return await Result<IEvent>.CreateAsync(async cancellation =>
        {           
            await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
            {
                await mediator.Publish(
                    new TargetDiscoveryExecutedEvent(deploymentId, runbookRunId, actionHandlerDeploymentTargetTypeId,
                        actionType, authenticationType, authenticationMethod, userId), token);
            }, cancellation.OperationCancellationToken);
            // Null tells the step there is no event left to send, because the mediator has already
            // published it.
            return null;
        }, executionCancellation);
    }
}
