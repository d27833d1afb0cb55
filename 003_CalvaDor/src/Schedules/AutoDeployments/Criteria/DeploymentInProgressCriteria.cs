/*
 * Holds back auto-deploy while another deployment of the same project, environment and tenant is
 * running. MeetsCriteria takes those three ids from the item's key and counts matching deployments
 * whose server task is incomplete and already due. It passes only on a count of zero; otherwise it
 * logs that the machine will get the deployment once the running one finishes.
 */
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class DeploymentInProgressCriteria : AutoDeployCriteria
    {
        private readonly IOctopusRelationalStore store;
        private readonly IClock clock;

        public DeploymentInProgressCriteria(ILog log, IOctopusRelationalStore store, IClock clock)
            : base(log)
        {
            this.store = store;
            this.clock = clock;
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var environmentId = autoDeployItem.Key.EnvironmentId;
            var tenantId = autoDeployItem.Key.TenantId;
            var projectId = autoDeployItem.Key.ProjectId;

            var deploymentsInProgress = NumberOfDeploymentsInProgress(projectId, environmentId, tenantId);
            // Any matching active deployment makes the machine wait, even one that targets other
            // machines, because the count is per project, environment and tenant.
            if (deploymentsInProgress == 0)
                return true;

            LogFailedMatch(autoDeployMachine, autoDeployItem,
                "a deployment is currently in progress. " + autoDeployMachine.DeploymentTarget.Name +
                " will receive the deployment when it completes");
            return false;
        }

        private int NumberOfDeploymentsInProgress(string projectId, string environmentId, string tenantId)
        {
            using (var transaction = store.BeginTransaction())
            {
                var deploymentQuery = transaction
                    .Query<Deployment>()
                    .Where(nameof(Deployment.ProjectId), UnarySqlOperand.Equal, projectId)
                    .Where(nameof(Deployment.EnvironmentId), UnarySqlOperand.Equal, environmentId);

                // An untenanted item must match only untenanted deployments, so a null or empty
                // tenant becomes an IS NULL filter rather than an equality test.
                if (string.IsNullOrEmpty(tenantId))
                    deploymentQuery.Where("TenantId IS NULL");
                else
                    deploymentQuery.Where(nameof(Deployment.TenantId), UnarySqlOperand.Equal, tenantId);

                // Tasks in an incomplete state whose queue time is now or earlier; tasks scheduled
                // for a later time are not counted as in progress.
                var taskQuery = transaction.Query<ServerTask>()
                    .Where(nameof(ServerTask.State), ArraySqlOperand.In, TaskStates.Incomplete)
                    .Where(nameof(ServerTask.QueueTime), UnarySqlOperand.LessThanOrEqual, clock.GetUtcTime());

                // Joins each deployment's TaskId to the Id column of the task subquery and counts
                // the joined rows.
                return  deploymentQuery
                    .InnerJoin(taskQuery.Subquery())
                    .On(nameof(Deployment.TaskId), JoinOperand.Equal, "Id").Count();
            }
        }
    }
}
