/*
 * Turns recent-deployment index entries for one project into DeploymentResource objects, attaching
 * the deployment, release summary, environment and task to each. With no environment it returns
 * the project's whole history newest first; with one it returns at most the newest deployment
 * there.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.Areas.Api.Models
{
    public class RecentDeploymentModelBuilder
    {
        private readonly IDocumentSession session;

        public RecentDeploymentModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public IList<DeploymentResource> Build(string projectId, string environmentId)
        {
            var project = session.Load<Project>(projectId);
            // Environments are loaded once up front and matched in memory for each result.
            var environments = session.Query<DeploymentEnvironment>().FetchAll();

            List<DeploymentsRecent.ReduceResult> results;
            if (string.IsNullOrWhiteSpace(environmentId))
            {
                // Include brings the deployment and task documents back with the query, so the
                // session.Load calls below are served from the session instead of extra round
                // trips.
                results = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>()
                    .Include(d => d.DeploymentId)
                    .Include(d => d.TaskId)
                    .Where(p => p.ProjectId == projectId)
                    .OrderByDescending(p => p.Created)
                    .ToList();
            }
            else
            {
                results = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>()
                    .Include(d => d.DeploymentId)
                    .Include(d => d.TaskId)
                    .Where(p => p.ProjectId == projectId && p.EnvironmentId == environmentId)
                    .OrderByDescending(p => p.Created)
                    .Take(1)
                    .ToList();
            }

            return
                results
                    .Select(result => new {result, deployment = session.Load<Deployment>(result.DeploymentId)})
                    .Select(a => new {a, release = new ReleaseSummary(a.result.ReleaseId, a.result.ReleaseVersion)})
                    .Select(a => new {a, environment = environments.FirstOrDefault(e => e.Id == a.a.result.EnvironmentId)})
                    .Where(a => a.environment != null)
                    .Select(a => new {a, task = session.Load<Task>(a.a.a.result.TaskId)})
                    .Select(a => DeploymentResource.CreateFrom(project, a.a.a.release, a.a.a.deployment, EnvironmentResource.CreateFrom(a.a.environment), TaskResource.CreateFrom(a.task)))
                    .ToList();
        }
    }
}
