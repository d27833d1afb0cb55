/*
 * Turns a command to create an interruption for an ArgoCD application sync into an outcome event.
 * It asks InterruptionCreationForArgoCDApplicationSyncService to create the interruption. It then
 * publishes a succeeded event carrying the new interruption ID, or a failed event when the service
 * returns null or throws. Exceptions from the try block are caught and reported rather than
 * rethrown, so NServiceBus recoverability does not retry them. The sender learns the result only
 * from the published event, keyed by ExternalId.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsInterrupted;

[Endpoint("CoreEndpoint")]
public class CreateArgoCDApplicationSyncInterruptionCommandHandler : IHandleMessages<CreateArgoCDApplicationSyncInterruptionCommand>
{
    private readonly InterruptionCreationForArgoCDApplicationSyncService interruptionService;

    public CreateArgoCDApplicationSyncInterruptionCommandHandler(
        InterruptionCreationForArgoCDApplicationSyncService interruptionService)
    {
        this.interruptionService = interruptionService;
    }

    public async Task Handle(CreateArgoCDApplicationSyncInterruptionCommand fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CreateArgoCDApplicationSyncInterruptionCommand");

        try
        {
            // ServerTaskId is unwrapped with .Value both here and in every published event, so the
            // command is expected to carry a server task ID.
            var result = await interruptionService.CreateInterruption(
                fact.SpaceId,
                fact.ActionId,
                fact.ActionName,
                fact.TaskLogCorrelationId,
                fact.ServerTaskId.Value,
                fact.ProjectId,
                fact.DeploymentEnvironmentId,
                fact.TenantId,
                fact.ExecutionId,
                fact.InterruptionVariablesDto,
                context.CancellationToken);

            // A null result means the service created nothing; the failure message below treats
            // this as the case where no application sources were updated, reported as a failure
            // rather than as a success without an ID.
            if (result != null)
            {
                await context.Publish(new ArgoCDApplicationSyncInterruptionCreationSucceededEvent(
                    fact.ServerTaskId.Value.ToServerTaskId(),
                    fact.SpaceId,
                    fact.ExternalId,
                    result.ToInterruptionId()));
            }
            else
            {
                await context.Publish(new ArgoCDApplicationSyncInterruptionCreationFailedEvent(
                    fact.ServerTaskId.Value.ToServerTaskId(),
                    fact.SpaceId,
                    fact.ExternalId,
                    "No application sources were updated, no interruption should be created"));
            }
        }
        catch (Exception ex)
        {
            // The exception message becomes the failure reason, so the published event replaces
            // the exception as the error signal.
            await context.Publish(new ArgoCDApplicationSyncInterruptionCreationFailedEvent(
                    fact.ServerTaskId.Value.ToServerTaskId(),
                    fact.SpaceId,
                    fact.ExternalId,
                    ex.Message));
        }
    }
}
