/*
 * Turns execution-plan persistence details into a single plan-initialised service-bus event and
 * returns it to the caller in a one-element collection; nothing is written to storage here.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionPlanPersistenceStrategy : IExecutionPlanPersistenceStrategy
{
    public async Task<IEnumerable<IEvent>> Persist(ExecutionPlanPersistenceDetails planPersistenceDetails,
        DeploymentState deploymentState,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        var eventToMessageStoreWithTenantForPersistingExecutionPlan =
            new ExecutionPlanInitialisedServiceBusEvent(MapFromExecutionPlanPersistenceDetailsToExecutionPlanPersistenceDetailsDto.Map(planPersistenceDetails));
        return [eventToMessageStoreWithTenantForPersistingExecutionPlan];
    }
}
