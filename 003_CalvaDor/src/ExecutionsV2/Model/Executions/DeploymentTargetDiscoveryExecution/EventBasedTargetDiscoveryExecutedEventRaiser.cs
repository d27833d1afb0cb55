/*
 * Builds the target-discovery-executed event as a service bus event and returns it as a successful
 * result instead of publishing it. The step execution then attaches the returned event to its
 * completed outcome as a message, so delivery happens through the outcome rather than here. The
 * call never fails.
 */
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.DeploymentTargetDiscovery;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;

public class EventBasedTargetDiscoveryExecutedEventRaiser : ITargetDiscoveryExecutedEventRaiser
{
    public async Task<Result<IEvent>> RaiseTargetDiscoveryExecutedEvent(string actionId, DeploymentId deploymentId, RunbookRunId runbookRunId, string actionHandlerDeploymentTargetTypeId, string actionType, string authenticationType, string authenticationMethod, UserId userId,
        IExecutionCancellation executionCancellation)
    {
        // Nothing is awaited; the line only satisfies the async signature.
        await Task.CompletedTask; // Ideally we'd publish but as we raise an event from a v1 context we can't easily mediate to the event handlers.
        
        return Result<IEvent>.CreateSuccess(new TargetDiscoveryExecutedServiceBusEvent(
            actionId,
            deploymentId,
            runbookRunId,
            actionHandlerDeploymentTargetTypeId,
            actionType,
            authenticationType,
            authenticationMethod,
            userId));
    }
}
