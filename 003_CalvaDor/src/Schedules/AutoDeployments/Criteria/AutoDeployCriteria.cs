/*
 * Base for auto-deploy eligibility checks: each subclass decides in MeetsCriteria whether a
 * machine may receive an auto-deploy item, and calls LogFailedMatch to record at verbose level why
 * it may not.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Diagnostics;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public abstract class AutoDeployCriteria : IAutoDeployCriteria
    {
        protected readonly ILog Log;

        protected AutoDeployCriteria(ILog log)
        {
            Log = log;
        }

        protected void LogFailedMatch(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem, string because)
        {
            Log.Verbose($"The machine {autoDeployMachine.DeploymentTarget.Name} is not eligible for the auto-deployment of release {autoDeployItem.ReleaseId} ({DeploymentDetails(autoDeployItem)}) because {because}.");

        }

        private static string DeploymentDetails(AutoDeployItem autoDeployItem)
        {
            // Yields e.g. "Projects-1, Environments-2", with ", Tenants-3" appended only when the
            // tenant id is non-empty.
            return $"{autoDeployItem.Key.ProjectId}, {autoDeployItem.Key.EnvironmentId}{(string.IsNullOrEmpty(autoDeployItem.Key.TenantId) ? "" : ", " + autoDeployItem.Key.TenantId)}";
        }

        public abstract bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem);
    }
}
