/*
 * Handles the execution-plan-initialised bus event on the core endpoint. It maps the event's log
 * context DTO and hands the execution ID, type, project, acquired package and Git resource IDs,
 * log context and variables to the execution plan persister. The deployment state argument is
 * always null here, whereas RequeueServerTask passes a mapped state to the same persister when its
 * event carries one.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsInitialized;

[Endpoint("CoreEndpoint")]
public class PersistExecution : IHandleMessages<ExecutionPlanInitialisedServiceBusEvent>
{
    readonly IExecutionPlanPersister executionPlanPersister;

    public PersistExecution(
        IExecutionPlanPersister executionPlanPersister)
    {
        this.executionPlanPersister = executionPlanPersister;
    }

    public async Task Handle(ExecutionPlanInitialisedServiceBusEvent fact, IMessageHandlerContext context)
    {
        // The activity is disposed when Handle returns, so the span covers both the mapping and
        // the awaited persist call, linked to the sender through the message headers.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ExecutionPlanInitialisedServiceBusEvent");

        var executionPlanPersistenceDetails = fact.ExecutionPlanPersistenceDetailsDto;
        var executionPlanLogContext = MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext.Map(executionPlanPersistenceDetails.ExecutionPlanLogContext);
        await executionPlanPersister.Persist(executionPlanPersistenceDetails.ExecutionId,
            executionPlanPersistenceDetails.ExecutionType,
            executionPlanPersistenceDetails.ProjectId,
            null, // Note: These details are only available for update event
            executionPlanPersistenceDetails.UniqueAcquiredPackageIds,
            executionPlanPersistenceDetails.UniqueAcquiredGitResourceIds,
            executionPlanLogContext,
            executionPlanPersistenceDetails.VariableCollection,
            context.CancellationToken);
    }
}
