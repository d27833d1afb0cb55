/*
 * Persists plan details for a given deployment state and returns the NServiceBus events that
 * result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExecutionPlanPersistenceStrategy
{
    Task<IEnumerable<IEvent>> Persist(ExecutionPlanPersistenceDetails planPersistenceDetails, DeploymentState deploymentState, IExecutionCancellation executionCancellation);
}
