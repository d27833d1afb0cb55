/*
 * Creates an execution plan for a deployment, or resumes an existing one, taking a task log and an
 * execution cancellation.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IDeploymentPlanService
{
    Task<ExecutionPlan> CreateOrResumePlan(DeploymentId deploymentId, ITaskLog taskLog, IExecutionCancellation executionCancellation);
}
