/*
 * Assembles the dashboard matrix from the document session. It loads environments in sort order
 * and projects by name. It turns the recent deployment results from the DeploymentsRecent index
 * into deployment and release models. Each project row receives the entries whose project id
 * matches it, so a project with no deployments still gets a row with an empty list.
 */
using System;
using System.Linq;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Raven.Client;
using Raven.Client.Linq;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Releases;
using Octopus.Portal.Models.Deployments;

namespace Octopus.Portal.Models.Dashboard
{
    public class ReleaseMatrixBuilder
    {
        private readonly IDocumentSession session;

        public ReleaseMatrixBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public ReleaseMatrixModel Create()
        {
            var environments = session.Query<DeploymentEnvironment>().OrderBy(e => e.SortOrder).ToList();

            var projects = session.Query<Project>().OrderBy(p => p.Name).ToList();

            // Include pulls the referenced environment, project, task, release and deployment
            // documents along with the query. The Load calls below are then served from the
            // session instead of making separate round trips.
            var deploymentResults = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>()
                .Include(d => d.EnvironmentId)
                .Include(d => d.ProjectId)
                .Include(d => d.TaskId)
                .Include(d => d.ReleaseId)
                .Include(d => d.DeploymentId)
                .ToList();

            // This query is deferred, so it is evaluated again for every project row below and
            // rebuilds the models for all results each time. Results whose built deployment has no
            // Environment are dropped.
            var deployments = from result in deploymentResults
                              let releaseModel = new ReleaseModelBuilder().CreateFrom(session.Load<Release>(result.ReleaseId))
                              let deploymentModel = new DeploymentModelBuilder().CreateFrom(session.Load<Deployment>(result.DeploymentId), session.Load<Core.Model.Task>(result.TaskId), environments)
                              where deploymentModel.Environment != null
                              select new DeploymentReleaseModel { Deployment = deploymentModel, Release = releaseModel, ProjectId = result.ProjectId };

            var projectsWithReleases = from project in projects
                                       let projectModel = new ProjectModelBuilder().CreateFrom(project)
                                       let latestDeployments = deployments.Where(d => d.ProjectId == project.Id)
                                       select new ReleaseMatrixLine { Project = projectModel, LatestDeployments = latestDeployments.ToList() };

            var model = new ReleaseMatrixModel
                {
                    Environments = environments.Select(e => new EnvironmentModelBuilder().CreateFrom(e)).ToList(),
                    ProjectRows = projectsWithReleases.ToList()
                };
            return model;
        }
    }
}
