/*
 * Auto-deploy criterion that checks the project's tenanted deployment mode allows the item: a
 * tenanted item needs a project that can deploy to tenants, an untenanted item one that can deploy
 * without them. The project is loaded in its own transaction, and a refusal is logged with the
 * project's mode.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Resources.Diagnostics;
using CalvaDor.Web.Infrastructure;
using Nevermore;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class ProjectTenantedDeploymentModeCriteria : AutoDeployCriteria
    {
        readonly IOctopusRelationalStore store;

        public ProjectTenantedDeploymentModeCriteria(ILog log, IOctopusRelationalStore store) : base(log)
        {
            this.store = store;
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var tenantId = autoDeployItem.Key.TenantId;
            var projectId = autoDeployItem.Key.ProjectId;
            var project = LoadProject(projectId);
            
            // An empty tenant id counts the same as null, meaning untenanted.
            var isTenanted = !string.IsNullOrEmpty(tenantId);

            // A project allowing both modes passes through either branch.
            if (isTenanted && project.CanPerformTenantedDeployments())
            {
                return true;
            }

            if (!isTenanted && project.CanPerformUntenantedDeployments())
            {
                return true;
            }

            LogFailedMatch(autoDeployMachine, autoDeployItem, $"deployments can not be performed to the tenant because the project tenanted deployment mode is {project.TenantedDeploymentMode}");
            return false;
        }

        Project LoadProject(string projectId)
        {
            using (var transaction = store.BeginTransaction())
            {
                return transaction.LoadRequired<Project>(projectId);
            }
        }
    }
}
