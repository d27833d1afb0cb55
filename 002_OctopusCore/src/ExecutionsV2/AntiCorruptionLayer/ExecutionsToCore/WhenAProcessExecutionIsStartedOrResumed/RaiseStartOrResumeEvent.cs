/*
 * Translates the bus event for a process execution starting or resuming into the matching core
 * event. It branches on ExecutionType and calls ExecutionStartOrResumeEventRaiser. WasResumed is
 * forwarded in both branches, so the raiser chooses between start and resume. This handler only
 * decides between deployment and runbook run and converts the generic execution IDs into the typed
 * IDs each branch needs.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.Starting;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsStartedOrResumed;

[Endpoint("CoreEndpoint")]
public class RaiseStartOrResumeEvent : IHandleMessages<ProcessExecutionStartedOrResumedServiceBusEvent>
{
    readonly ExecutionStartOrResumeEventRaiser executionStartOrResumeEventRaiser;

    public RaiseStartOrResumeEvent(ExecutionStartOrResumeEventRaiser executionStartOrResumeEventRaiser)
    {
        this.executionStartOrResumeEventRaiser = executionStartOrResumeEventRaiser;
    }

    public async Task Handle(ProcessExecutionStartedOrResumedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ProcessExecutionStartedOrResumedServiceBusEvent");

        switch (message.ExecutionType)
        {
            case ExecutionType.Deployment:
                // A deployment is identified by its execution ID alone, converted with
                // ToDeploymentId, plus the server task correlation ID.
                await executionStartOrResumeEventRaiser.RaiseDeploymentEvent(
                    message.WasResumed,
                    message.ExecutionId.ToDeploymentId(),
                    message.ServerTaskCorrelationId,
                    context.CancellationToken
                );
                break;
            case ExecutionType.Runbook:
                // Runbook runs take more context than deployments: space, project, environment,
                // tenant and an owner ID converted from ExecutionOwnerId.
                await executionStartOrResumeEventRaiser.RaiseRunbookRunEvent(
                    message.WasResumed,
                    message.SpaceId,
                    message.ProjectId,
                    message.ExecutionOwnerId.ToRunbookRunOwnerId(),
                    message.ExecutionId.ToRunbookRunId().ToRunbookRunId(),
                    message.EnvironmentId,
                    message.TenantId,
                    message.ServerTaskCorrelationId,
                    context.CancellationToken
                );
                break;
            default:
                // Any other execution type throws, which fails the message under the bus's
                // recoverability instead of dropping it.
                throw new ArgumentOutOfRangeException($"Unexpected execution type {message.ExecutionType}");
        }
    }
}
