/*
 * Handles the command to create a manual intervention interruption. The handler holds the stores,
 * ID allocator, task log factory, mediator and logger that
 * InterruptionCreationForManualInterventionService needs, and builds a new service instance from
 * them for each message instead of receiving the service itself. It calls CreateInterruption with
 * the command's space, action, project, environment, tenant and execution details. It then
 * publishes either a succeeded event carrying the new interruption ID or a failed event with the
 * exception message, both keyed by ExternalInterruptionId so the sender can match the outcome.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsInterrupted;

[Endpoint("CoreEndpoint")]
public class CreateManualInterventionInterruptionCommandHandler : IHandleMessages<CreateManualInterventionInterruptionCommand>
{
    /// <summary>
    /// These eight dependencies are used only to construct the service in Handle. The service
    /// constructor takes them in a different order, with idAllocator first and taskLogFactory
    /// second.
    /// </summary>
    readonly ITaskLogFactory taskLogFactory;
    readonly IIdAllocator idAllocator;
    readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    readonly IDocumentStore<Team, string> teamDocumentStore;
    readonly IExecutionStore<Deployment, DeploymentId> deploymentStore;
    readonly IExecutionStore<RunbookRun, string> runbookRunStore;
    readonly IMediator mediator;
    readonly ILogger logger;

    public CreateManualInterventionInterruptionCommandHandler(ITaskLogFactory taskLogFactory,
        IIdAllocator idAllocator,
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<Team, string> teamDocumentStore,
        IExecutionStore<Deployment, DeploymentId> deploymentStore,
        IExecutionStore<RunbookRun, string> runbookRunStore,
        IMediator mediator,
        ILogger logger
    )
    {
        this.taskLogFactory = taskLogFactory;
        this.idAllocator = idAllocator;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.teamDocumentStore = teamDocumentStore;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    public async Task Handle(CreateManualInterventionInterruptionCommand fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CreateManualInterventionInterruptionCommand");

        // A new instance is built per message, so the service object itself is not reused across
        // messages.
        var handler = new InterruptionCreationForManualInterventionService(idAllocator,
            taskLogFactory,
            interruptionDocumentStore,
            teamDocumentStore,
            deploymentStore,
            runbookRunStore,
            mediator,
            logger);

        // Both the creation call and the success publish sit in this try, so either one failing
        // yields the failed event instead of an exception reaching the bus.
        try
        {
            var result = await handler.CreateInterruption(fact.SpaceId,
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

            await context.Publish(new ManualInterventionInterruptionCreationSucceededEvent(fact.ServerTaskId.Value.ToServerTaskId(),
                fact.SpaceId,
                fact.ExternalInterruptionId,
                result.ToInterruptionId()));
        }
        catch (Exception ex)
        {
            await context.Publish(new ManualInterventionInterruptionCreationFailedEvent(fact.ServerTaskId.Value.ToServerTaskId(),
                fact.SpaceId,
                fact.ExternalInterruptionId,
                ex.Message));
        }
    }
}
