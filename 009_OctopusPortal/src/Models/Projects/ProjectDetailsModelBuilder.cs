/*
 * Builds the project details model from a single document session. It loads all environments by
 * SortOrder, the latest deployment per environment from the DeploymentsRecent index, and the seven
 * newest deployments and five newest releases. Each deployment is then mapped, with its task and
 * release, into a DeploymentReleaseModel. The Include calls pull referenced documents into the
 * session, so the later Load calls in MapDeploymentToRelease can be answered without separate
 * server requests.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Indexes.DeploymentsRecent;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Models.Deployments;
using Octopus.Portal.Models.Dashboard;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Releases;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.Models.Projects
{
    public class ProjectDetailsModelBuilder
    {
        private readonly IDocumentSession session;

        public ProjectDetailsModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public ProjectDetailsModel CreateFrom(Project project)
        {
            // Loaded once and passed to every deployment mapping below.
            var environments = session.Query<DeploymentEnvironment>().OrderBy(e => e.SortOrder).ToList();

            var latestDeploymentPerEnvironment = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>()
                .Include(d => d.EnvironmentId)
                .Include(d => d.TaskId)
                .Include(d => d.ReleaseId)
                .Include(d => d.DeploymentId)
                .Include(d => d.TaskId)
                .Where(p => p.ProjectId == project.Id)
                .ToList()
                .Where(l => session.Load<DeploymentEnvironment>(l.EnvironmentId) != null)
                .Select(l => MapDeploymentToRelease(environments, l.ReleaseId, l.DeploymentId, l.TaskId))
                .ToList();

            // The seven newest deployments of this project by Created, with their tasks and
            // releases included for the mapping step.
            var recentDeployments = session.Query<Deployment>()
                .Include(i => i.TaskId)
                .Include(i => i.ReleaseId)
                .Where(p => p.ProjectId == project.Id)
                .OrderByDescending(d => d.Created)
                .Take(7)
                .ToList();

            var recentReleases = session.Query<Release>()
                .Where(r => r.ProjectId == project.Id)
                .OrderByDescending(o => o.Assembled).Take(5).ToList();

            return new ProjectDetailsModel
                {
                    Project = new ProjectModelBuilder().CreateFrom(project),
                    LatestDeploymentPerEnvironment = latestDeploymentPerEnvironment,
                    RecentDeployments = recentDeployments.Select(d => MapDeploymentToRelease(environments, d.ReleaseId, d.Id, d.TaskId)).ToList(),
                    RecentReleases = recentReleases.Select(r => new ReleaseModelBuilder().CreateFrom(r)).ToList(),
                    Environments = latestDeploymentPerEnvironment.Select(l => l.Deployment.Environment).ToList(),
                    HasReleases = recentReleases.Count > 0,
                };
        }

        /// <summary>
        /// Loads the deployment, task and release by id from the session and builds their models
        /// with new builder instances on each call.
        /// </summary>
        private DeploymentReleaseModel MapDeploymentToRelease(IList<DeploymentEnvironment> environments, string releaseId, string deploymentId, string taskId)
        {
            return new DeploymentReleaseModel
            {
                Deployment = new DeploymentModelBuilder().CreateFrom(
                    session.Load<Deployment>(deploymentId),
                    session.Load<Task>(taskId),
                    environments),
                Release = new ReleaseModelBuilder().CreateFrom(
                    session.Load<Release>(releaseId)),
            };
        }
    }
}
