/*
 * Serves the deployments of one release as JSON resources, and starts new deployments. Each action
 * loads the project and release named in the route, gets the deployment documents, and passes each
 * one through MapDeployment, which turns it into a resource with its environment and task
 * attached. Listing and single reads ask the query to include each deployment's task and
 * environment. Those later loads inside MapDeployment are then answered from the same session
 * rather than by one extra trip to the store per deployment. Creating a deployment is handed to
 * CreateDeploymentCommand, and its result is mapped the same way.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Areas.Api.Models;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels;
using Raven.Client;
using Raven.Client.Linq;
using ReleaseSummary = Octopus.Portal.Models.ReleaseSummary;
using Task = System.Threading.Tasks.Task;
using System.Linq.Expressions;
using Octopus.Portal.ViewModels.Deployments;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [OctopusAuthorize, JsonErrors]
    public class DeploymentsController : OctopusController
    {
        /// <summary>
        /// One document session serves the whole request, so documents pulled in through Include
        /// are seen by later Load calls made through MapDeployment.
        /// </summary>
        private readonly IDocumentSession session;

        public DeploymentsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index(string projectId, string releaseId)
        {
            var project = session.Load<Octopus.Core.Model.Project>(projectId);
            var release = session.Load<Octopus.Core.Model.Release>(releaseId);

            // Only deployments whose ReleaseId matches are returned; each row's task and
            // environment documents are included so MapDeployment can load them without another
            // query.
            var deployments = session.Query<Octopus.Core.Model.Deployment>()
                                     .Where(d => d.ReleaseId == releaseId)
                                     .Include(d => d.TaskId)
                                     .Include(d => d.EnvironmentId)          
                                     .FetchAll();

            // Every deployment shares the one project and release summary built from the documents
            // loaded above.
            return JsonNet(deployments.Select(d => MapDeployment(project, new ReleaseSummary(release.Id, release.Version), d)));
        }

        [HttpGet]
        public JsonNetResult GetMostRecent(string projectId, string environmentId)
        {
            // The lookup for the latest deployment of a project in an environment is left to
            // RecentDeploymentModelBuilder, which gets this request's session.
            var builder = new RecentDeploymentModelBuilder(session);
            var result = builder.Build(projectId, environmentId);
            return JsonNet(result);
        }

        public ActionResult Get(string projectId, string releaseId, string id)
        {
            var project = session.Load<Octopus.Core.Model.Project>(projectId);
            var release = session.Load<Octopus.Core.Model.Release>(releaseId);

            // The match needs the id, release and project together, so a deployment id asked for
            // under a different release or project is not returned; First throws when no document
            // matches.
            var deployment = session.Query<Octopus.Core.Model.Deployment>()
                                     .Include(d => d.TaskId)
                                     .Include(d => d.EnvironmentId)
                                     .WaitForAges()
                                     .First(d => d.Id == id && d.ReleaseId == releaseId && d.ProjectId == projectId);


            return JsonNet(MapDeployment(project, new ReleaseSummary(release.Id, release.Version), deployment));
        }

        [HttpPost, LicenseComplianceFilter]
        public ActionResult Add(string projectId, string releaseId, Octopus.Portal.Models.DeploymentResource resource)
        {
            // The route values and the posted resource are copied into the post model that
            // CreateDeploymentCommand expects; the project and release ids come from the route,
            // not from the body.
            var modelPost = new CreateDeploymentPostModel()
                {
                    EnvironmentId = resource.EnvironmentId,
                    ForceRedeployment = resource.ForceRedeployment,
                    ForcePackageDownload = resource.ForcePackageDownload,
                    ProjectId = projectId,
                    ReleaseId = releaseId
                };

            var project = session.Load<Octopus.Core.Model.Project>(projectId);
            var release = session.Load<Octopus.Core.Model.Release>(releaseId);

            var command = new CreateDeploymentCommand(session);
            // The command works on this controller's session, and the deployment it returns is
            // mapped like any read result.
            var deployment = command.Execute(modelPost);

            return JsonNetAccepted(MapDeployment(project, new ReleaseSummary(release.Id, release.Version), deployment));
        }

        /// <summary>
        /// Builds the API resource from the deployment together with its environment and task,
        /// which are loaded by the ids stored on the deployment.
        /// </summary>
        private DeploymentResource MapDeployment(Project project, ReleaseSummary release, Octopus.Core.Model.Deployment deployment)
        {
            return DeploymentResource.CreateFrom(project, release, deployment,
                EnvironmentResource.CreateFrom(session.Load<Octopus.Core.Model.DeploymentEnvironment>(deployment.EnvironmentId)),
                TaskResource.CreateFrom(session.Load<Core.Model.Task>(deployment.TaskId)));
        }
    }
}
