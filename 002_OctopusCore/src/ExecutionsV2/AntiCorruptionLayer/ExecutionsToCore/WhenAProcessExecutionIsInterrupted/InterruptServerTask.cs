/*
 * Handles the command to create a manual-intervention interruption on the core endpoint. For each
 * message it builds an interruption creation service from the injected stores, mediator and
 * logger, asks it to create the interruption for the command's task, and publishes an outcome
 * event. A success event carries the new interruption id; a failure event carries the exception
 * message. Both events echo the command's ExternalInterruptionId and server task id so the sender
 * can match the reply to its request. Every exception is caught, so the handler itself completes
 * normally and the sender learns the result only from the published event.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsInterrupted;

[Endpoint("CoreEndpoint")]
public class InterruptServerTask(
    ITaskLogFactory taskLogFactory,
    IIdAllocator idAllocator,
    IDocumentStore<Interruption, string> interruptionDocumentStore,
    IDocumentStore<Team, string> teamDocumentStore,
    IExecutionStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
    IExecutionStore<RunbookRun, string> runbookRunStore,
    IMediator mediator,
    ILogger logger
) : IHandleMessages<Core.MessageContracts.ServiceBus.CreateManualInterventionInterruptionCommand>
{
    public async Task Handle(Core.MessageContracts.ServiceBus.CreateManualInterventionInterruptionCommand fact,
        IMessageHandlerContext context)
    {
        // The tracing activity is linked to the one carried in the incoming message headers and is
        // disposed when the method returns.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(CreateManualInterventionInterruptionCommand)}");

        // A new service instance is built for every message and is passed the handler's injected
        // dependencies.
        var interruptionCreationService = new ExecutionsV2.ServerTasks.InterruptionCreationForManualInterventionService(idAllocator, taskLogFactory, interruptionDocumentStore, teamDocumentStore,
            deploymentStore, runbookRunStore, mediator, logger);

        try
        {
            // The command's cancellation token is passed through, so a cancelled handler ends up
            // in the catch block below.
            var interruptionId = await interruptionCreationService.CreateInterruption(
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
                context.CancellationToken
            );
            // The raw server task id and the returned interruption id are converted to their typed
            // id forms before the event is published.
            await context.Publish(new ManualInterventionInterruptionCreationSucceededEvent(
                fact.ServerTaskId.Value.ToServerTaskId(),
                fact.SpaceId,
                fact.ExternalInterruptionId,
                interruptionId.ToInterruptionId()
            ));
        }
        catch (Exception e)
        {
            // Only the exception message is sent, and nothing is rethrown, so NServiceBus
            // recoverability never retries this command; a cancellation is also reported as a
            // failure.
            await context.Publish(new ManualInterventionInterruptionCreationFailedEvent(
                fact.ServerTaskId.Value.ToServerTaskId(),
                fact.SpaceId,
                fact.ExternalInterruptionId,
                e.Message
            ));
        }
    }
}
