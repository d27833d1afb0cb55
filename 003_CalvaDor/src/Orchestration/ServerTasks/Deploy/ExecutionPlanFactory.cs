/*
 * Builds an ExecutionPlan together with the SyncRoot that ExecutionPlanLock waits on, naming the
 * sync root from the execution's kind, project, snapshot, environment and tenant.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class ExecutionPlanFactory
    {
        public static ExecutionPlan Create(Execution execution,
            ExecutionProcess process,
            DeploymentState state,
            DeploymentManifest manifest,
            TenantTags tenant,
            string? tenantName,
            ExecutionEnvironment environment,
            DeploymentConnectivityPolicy connectivityPolicy,
            ProjectId projectId)
        {
            var executionType = execution.ExecutionType == ExecutionType.Deployment ? "DeploymentPlan" : "RunbookRunPlan";
            var deploymentDescriptor = execution.ExecutionType == ExecutionType.Deployment ? "deployment" : "run";
            // Untenanted executions use the literal "untenanted", so the key always has five
            // parts.
            var tenantId = execution.TenantId == null ? "untenanted" : execution.TenantId.Value;

            // A deployment with no tenant gets a key shaped like
            // DeploymentPlan-{project}-{snapshot}-{environment}-untenanted. Any other execution
            // type is labelled RunbookRunPlan. Two executions that agree on all five parts produce
            // the same key text.
            var syncRoot = new ExecutionPlan.SyncRoot($"{executionType}-{execution.ProjectId}-{execution.ExecutionSnapshotId}-{execution.EnvironmentId}-{tenantId}");
            return new ExecutionPlan(execution, process, state, manifest, tenant, tenantName, environment, connectivityPolicy, projectId, syncRoot, deploymentDescriptor);
        }
    }
}
