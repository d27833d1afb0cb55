/*
 * Builds read-only lists of deployment summaries for one release, either by querying storage or by
 * filtering deployments that are already loaded. The storage path switches the query executor with
 * AsUserWithAllPermissions, joins deployments to server tasks on task ID and projects each pair
 * into a DeploymentSummary. The in-memory path filters on release ID and copies the same fields
 * across. Both wrap their list in a private holder that callers see only through
 * IUnrestrictedDeploymentSummaries.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.Lifecycles
{
    public class DeploymentSummaryService : IDeploymentSummaryService
    {
        public async Task<IUnrestrictedDeploymentSummaries> GetDeploymentSummaries(IOctopusQueryExecutor queryExecutor, Release release, CancellationToken cancellationToken)
        {
            // Both queries below go through q, so they run under the switched executor and not
            // under the one passed in.
            var q = queryExecutor.AsUserWithAllPermissions(null);
            var tasks = q.Query<Core.Model.ServerTasks.ServerTask>();
            // An inner join on TaskId, so a deployment with no matching server task is left out of
            // the result. The whole query runs once, at ToListAsync, and honours the cancellation
            // token.
            var results = await q.Query<Deployment>()
                .Where(d => d.ReleaseId == release.Id)
                .Join(
                    tasks,
                    deployment => deployment.TaskId,
                    task => task.Id,
                    (deployment, task) => new DeploymentSummary
                    {
                        DeploymentId = deployment.Id,
                        Created = deployment.Created,
                        EnvironmentId = deployment.EnvironmentId,
                        ReleaseId = deployment.ReleaseId,
                        TenantId = deployment.TenantId,
                        TaskState = task.State
                    })
                .ToListAsync(cancellationToken);

            return new UnrestrictedDeploymentSummaries(results);
        }

        /// <summary>
        /// Holds the list as given; the only way to build it is through the two methods of this
        /// service.
        /// </summary>
        private class UnrestrictedDeploymentSummaries : IUnrestrictedDeploymentSummaries
        {
            public UnrestrictedDeploymentSummaries(IReadOnlyList<DeploymentSummary> results)
            {
                UnrestrictedSummaries = results;
            }

            public IReadOnlyList<DeploymentSummary> UnrestrictedSummaries { get; }
        }

        /// <summary>
        /// Filters in memory and keeps only items whose ReleaseId equals releaseId, mapping State
        /// to TaskState and Id to DeploymentId. When nothing matches, the result is an empty list,
        /// not null.
        /// </summary>
        public IUnrestrictedDeploymentSummaries MapMatchingReleasesToUnrestrictedDeploymentSummaries(UnrestrictedDeploymentsForRelease deploymentsForRelease, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId releaseId)
        {
            return new UnrestrictedDeploymentSummaries(deploymentsForRelease.UnrestrictedItems.Where(d => d.ReleaseId == releaseId)
                                                                .Select(d => new DeploymentSummary { Created = d.Created, DeploymentId = d.Id, EnvironmentId = d.EnvironmentId, ReleaseId = d.ReleaseId, TaskState = d.State, TenantId = d.TenantId })
                                                                .ToList());
        }
    }
}
