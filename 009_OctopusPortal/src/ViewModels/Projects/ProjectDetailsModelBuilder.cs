/*
 * Builds the project details view model from a RavenDB session. It loads the environments in sort
 * order and narrows them to those listed by the project's group when that list is non-empty. It
 * then gathers the latest deployment per environment from the DeploymentsRecent index, along with
 * the five most recently assembled releases. MapDeploymentToRelease turns each index row into a
 * deployment/release pair by loading the deployment and task documents and handing them to
 * DeploymentModelBuilder with the filtered environment list.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Indexes.DeploymentsRecent;
using Octopus.Core.Model;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Dashboard;
using Octopus.Portal.ViewModels.Deployments;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.ViewModels.Projects
{
    public class ProjectDetailsModelBuilder
    {
        readonly IDocumentSession session;

        public ProjectDetailsModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public ProjectDetailsModel CreateFrom(Project project)
        {
            var environments = session.Query<DeploymentEnvironment>().OrderBy(e => e.SortOrder).ToList().Select(EnvironmentResource.CreateFrom).ToList();
            
            // Projects with no group id fall back to the default group.
            var groupId = project.ProjectGroupId ?? ProjectGroup.DefaultId;
            var group = session.Load<ProjectGroup>(groupId);
            // An empty environment list on the group means no restriction, so every environment is
            // kept.
            if (group.Environments.Count > 0)
                environments = environments.Where(e => group.Environments.Contains(e.Id)).ToList();
            
            var recentDeployments = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>()
                .Include(d => d.DeploymentId)   
                .Include(d => d.TaskId)
                .Where(p => p.ProjectId == project.Id)
                .FetchAll()
                .Where(l => session.Load<DeploymentEnvironment>(l.EnvironmentId) != null)
                .Select(l => MapDeploymentToRelease(environments, l.ReleaseId, l.ReleaseVersion, l.DeploymentId, l.TaskId))
                .Where(l => l.Deployment.Environment != null)
                .ToList();

            var recentReleases = session.Query<Release>().Where(r => r.ProjectId == project.Id).OrderByDescending(o => o.Assembled).WaitForAges().Take(5).ToList();

            return new ProjectDetailsModel
                       {
                           Project = ProjectResource.CreateFrom(project),
                           LatestDeploymentPerEnvironment = recentDeployments,
                           RecentReleases = recentReleases.Select(r => ReleaseResource.CreateFrom(project, r)).ToList(),
                           Environments = environments.ToList(),
                           HasReleases = recentReleases.Count > 0
                       };
        }

        DeploymentReleaseModel MapDeploymentToRelease(IList<EnvironmentResource> environments, string releaseId, string version, string deploymentId, string taskId)
        {
            return new DeploymentReleaseModel
            {
                Deployment = new DeploymentModelBuilder().CreateFrom(session.Load<Deployment>(deploymentId), session.Load<Task>(taskId),  environments),
                Release = new ReleaseSummary(releaseId, version)
            };
        }
    }
}
