/*
 * Adds machine variables to a deployment manifest, using the execution, its process, the tenant
 * tags and the execution environment. Nothing is returned, so the manifest argument carries the
 * result.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Process;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IMachinePlanner
{
    Task EnrichManifestWithMachineVariables(DeploymentManifest manifest, IExecution deployment, ExecutionProcess deploymentProcess, TenantTags tenant, ExecutionEnvironment executionEnvironment, IExecutionCancellation executionCancellation);
}
