/*
 * Creates or resumes a deployment's plan within task and log contexts, and persists or cleans it
 * up.
 */
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IDeploymentPlanService
    {
        DeploymentPlan CreateOrResumePlan(string deploymentId, ITaskContext taskContext, LogContext taskLogContext);
        void Persist(DeploymentPlan plan);
        void Cleanup(DeploymentPlan plan);
    }
}
