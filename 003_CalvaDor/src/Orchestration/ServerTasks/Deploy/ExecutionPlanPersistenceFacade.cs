/*
 * Persists an execution plan by splitting it into its persistence details and its state and
 * handing both, with the cancellation, to the injected persistence strategy, so the storage logic
 * lives in the strategy.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ExecutionPlanPersistenceFacade : IExecutionPlanPersistenceFacade
{
    readonly IExecutionPlanPersistenceStrategy executionPlanPersistenceStrategy;

    public ExecutionPlanPersistenceFacade(IExecutionPlanPersistenceStrategy executionPlanPersistenceStrategy)
    {
        this.executionPlanPersistenceStrategy = executionPlanPersistenceStrategy;
    }

    public async Task Persist(ExecutionPlan plan, IExecutionCancellation executionCancellation)
    {
        var persistenceDetails = plan.GetPersistenceDetails();
        await executionPlanPersistenceStrategy.Persist(persistenceDetails, plan.State, executionCancellation);
    }
}
