/*
 * Builds DeploymentSummary records for one release from its deployments that have a task, pairing
 * each with its server task's state. It uses two queries in the same transaction: the deployments
 * themselves, and the tasks found by inner-joining tasks to those deployments on task id.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Joins;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Communications.Lifecycles
{
    public class DeploymentSummaryService : IDeploymentSummaryService
    {
        public List<DeploymentSummary> GetDeploymentSummaries(IRelationalTransaction transaction, Release release)
        {
            // This query object is used twice, once materialized as the deployments list and once
            // as the join source for tasks.
            var deploymentsForRelease = transaction.Query<Deployment>().Where("[ReleaseId] = @release AND [TaskId] IS NOT NULL")
                .Parameter("release", release.Id);

            var deployments = deploymentsForRelease.ToList();

            // Tasks are keyed by id so each deployment's task is a dictionary lookup instead of a
            // query per deployment.
            var deploymentTasks = transaction.Query<ServerTask>().InnerJoin(deploymentsForRelease).On("Id", JoinOperand.Equal, "TaskId").ToDictionary(t => t.Id);

            // A deployment whose task id is not in the dictionary is left out of the result.
            return deployments.Where(d => deploymentTasks.ContainsKey(d.TaskId))
                              .Select(d => new { d, task = deploymentTasks[d.TaskId] })
                              .Select(a => new DeploymentSummary
                              {
                                  Created = a.d.Created,
                                  DeploymentId = a.d.Id,
                                  EnvironmentId = a.d.EnvironmentId,
                                  ReleaseId = a.d.ReleaseId,
                                  TaskState = a.task.State,
                                  TenantId = a.d.TenantId,
                              }).ToList();
        }
    }
}
