/*
 * Persists an execution plan asynchronously, taking an execution cancellation.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExecutionPlanPersistenceFacade
{
    Task Persist(ExecutionPlan plan, IExecutionCancellation executionCancellation);
}
