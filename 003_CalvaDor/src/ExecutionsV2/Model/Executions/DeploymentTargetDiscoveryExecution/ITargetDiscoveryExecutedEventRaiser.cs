/*
 * Raises an event recording that target discovery was executed for an action. Its inputs are the
 * deployment and runbook run ids, the deployment target type, the action type, the authentication
 * type and method, and the user. It returns a Result wrapping the NServiceBus IEvent.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using NServiceBus;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;

public interface ITargetDiscoveryExecutedEventRaiser
{
    Task<Result<IEvent>> RaiseTargetDiscoveryExecutedEvent(
        string actionId,
        DeploymentId deploymentId,
        RunbookRunId runbookRunId,
        string actionHandlerDeploymentTargetTypeId,
        string actionType,
        string authenticationType,
        string authenticationMethod,
        UserId userId,
        IExecutionCancellation executionCancellation);
}
