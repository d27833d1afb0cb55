/*
 * Creates or resumes the execution plan for a runbook run identified by its string id.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IRunbookRunPlanService
{
    Task<ExecutionPlan> CreateOrResumePlan(string runbookRunId, ITaskLog taskLog, IExecutionCancellation executionCancellation);
}
