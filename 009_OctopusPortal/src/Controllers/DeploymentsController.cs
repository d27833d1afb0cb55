/*
 * Serves the pages and actions for one deployment of a release: showing its details as HTML or
 * JSON, scheduling a new deployment, cancelling it, and recording a decision on a manual step.
 * Almost every action first looks up the project by slug and then the release by version within
 * that project's id. Where needed it then loads the deployment by id and the task it points to.
 * Builders and commands are created per call and given the same injected document session.
 * Successful posts redirect to the deployment's Show action with a flash message.
 */
namespace Octopus.Portal.Controllers
{
    using System.Linq;
    using System.Web.Mvc;
    using Core.Model;
    using Core.Model.Security;
    using Portal.Application;
    using Portal.Application.Authentication;
    using Portal.Application.Extensions;
    using Raven.Client;
    using ViewModels.Deployments;

    [OctopusAuthorize]
    public class DeploymentsController : OctopusController
    {
        /// <summary>
        /// The one document session that every lookup, builder and command in this controller
        /// shares.
        /// </summary>
        private readonly IDocumentSession session;

        public DeploymentsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index(string slug, string releaseVersion)
        {
            // There is no deployment list page, so the request goes to the release's Show page
            // with the same slug and version.
            return RedirectToAction("Show", "Releases", new {slug, releaseVersion});
        }

        public ActionResult Show(string slug, string releaseVersion, string id)
        {
                var project = session.LoadProjectBySlug(slug);
                var release = session.LoadReleaseByVersion(project.Id, releaseVersion);
                var deployment = session.Load<Deployment>(id);
                // The deployment is loaded by id alone, and its TaskId leads to the task that the
                // builder combines with project, release and deployment.
                var task = session.Load<Task>(deployment.TaskId);

                var model = new DeploymentDetailsViewModelBuilder(session).CreateFrom(project, release, deployment, task);

                return View(model);
        }

        public JsonNetResult Details(string slug, string releaseVersion, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            var release = session.LoadReleaseByVersion(project.Id, releaseVersion);
            var deployment = session.Load<Deployment>(id);
            var task = session.Load<Task>(deployment.TaskId);

            var model = new DeploymentDetailsViewModelBuilder(session).CreateFrom(project, release, deployment, task);

            // The model is built in full first and the log output is removed afterwards. A caller
            // without DeploymentViewLogPermission for the deployment's project and environment
            // still gets every other detail in the JSON.
            if (!OctopusPrincipal.IsAuthorizedFor<DeploymentViewLogPermission>(deployment.ProjectId, deployment.EnvironmentId))
            {
                model.TaskOutput = null;
            }

            return JsonNet(model);
        }

        [LicenseComplianceFilter]
        public ActionResult Create(string slug, string releaseVersion, string templateId, bool force = false)
        {
            var project = session.LoadProjectBySlug(slug);
            // A disabled project goes to the Projects Disabled page before any release is loaded;
            // area "" keeps the link outside the current area.
            if (project.IsDisabled)
            {
                return new RedirectToActionResult(url => url.Action("Disabled", "Projects", new {area = "", id = project.Slug}));
            }

            var releaseToDeploy = session.LoadReleaseByVersion(project.Id, releaseVersion);

            // A null, empty or whitespace templateId means no template; otherwise the deployment
            // with that id is passed to the builder as the template.
            var deploymentTemplate = string.IsNullOrWhiteSpace(templateId) ? null : session.Load<Deployment>(templateId);

            var model = new CreateDeploymentViewModelBuilder(session).CreateFrom(project, releaseToDeploy, deploymentTemplate);
            // force can only switch ForceRedeployment on; false leaves whatever value the builder
            // chose.
            if (force)
            {
                model.ForceRedeployment = true;
            }
            // With no environments offered there is nothing to deploy to, so the user gets a
            // warning and returns to the release page instead of an empty form.
            if (model.Environments.Count == 0)
            {
                TempData.FlashWarning("You do not have permission to deploy this release to any environments.");
                return RedirectToAction("Show", "Releases", new {area = "", slug, releaseVersion});
            }

            return View(model);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        [LicenseComplianceFilter]
        public ActionResult Create(string slug, string releaseVersion, CreateDeploymentViewModel model)
        {
            var project = session.LoadProjectBySlug(slug);
            if (project.IsDisabled)
            {
                return new RedirectToActionResult(url => url.Action("Disabled", "Projects", new { area = "", id = project.Slug }));
            }

            var releaseToDeploy = session.LoadReleaseByVersion(project.Id, releaseVersion);

            // On validation failure Rebuild combines the posted model with the project and release
            // so the form is shown again with the user's input.
            if (!ModelState.IsValid)
            {
                var modelBuilder = new CreateDeploymentViewModelBuilder(session);
                return View(modelBuilder.Rebuild(model, project, releaseToDeploy));
            }

            // The command returns the new deployment, whose id builds the redirect to its Show
            // page.
            var deployment = new CreateDeploymentCommand(session).Execute(model);

            TempData.FlashSuccess("The deployment has been scheduled for execution.");

            return RedirectToAction("Show", "Deployments", new {slug, releaseVersion, id = deployment.Id});
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Cancel(string slug, string releaseVersion, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // The loaded release is not kept; the lookup runs only as part of resolving the URL.
            session.LoadReleaseByVersion(project.Id, releaseVersion);
            var deployment = session.Load<Deployment>(id);
            var task = session.Load<Task>(deployment.TaskId);

            // The principal is passed with the task, so the command knows who is cancelling.
            new CancelTaskCommand(session, OctopusPrincipal).Execute(task);

            TempData.FlashWarning("The deployment has been cancelled.");

            return RedirectToAction("Show", "Deployments", new { slug, releaseVersion, id = deployment.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Proceed(string slug, string releaseVersion, string id, string action, string stepId, string notes)
        {
            var project = session.LoadProjectBySlug(slug);
            var release = session.LoadReleaseByVersion(project.Id, releaseVersion);
            var deployment = session.Load<Deployment>(id);
            var task = session.Load<Task>(deployment.TaskId);
            // A deployment id that belongs to a different release than the one in the URL gives
            // 404 before any step is read or changed.
            if (deployment.ReleaseId != release.Id)
            {
                return HttpNotFound();
            }

            // First throws when the release has no manual step with this stepId.
            var step  = release.Steps.OfType<ManualStep>().First(s => s.Id == stepId);

            // Only steps with an authorizing group are restricted, and for those the principal
            // must be in that group's role or NotAllowed is called.
            if (!string.IsNullOrWhiteSpace(step.AuthorizingGroupId))
            {
                if (!OctopusPrincipal.IsInRole(step.AuthorizingGroupId))
                {
                    OctopusPrincipal.NotAllowed();
                }
            }

            // The decision is stored on the deployment's bookmark for this step. When there is no
            // such bookmark, nothing changes and the request just redirects.
            var manualStep = deployment.Bookmarks.FirstOrDefault(b => b.StepId == stepId);
            if (manualStep != null)
            {
                manualStep.UserId = OctopusPrincipal.Id;
                manualStep.UserDisplayName = OctopusPrincipal.DisplayName;
                manualStep.Notes = notes;
                // Any action other than exactly "Proceed" counts as a cancel, e.g. "proceed" in
                // lower case gives Cancelled.
                manualStep.Result = action == "Proceed" ? ManualStepBookmarkResult.Proceeded : ManualStepBookmarkResult.Cancelled;

                if (manualStep.Result == ManualStepBookmarkResult.Cancelled)
                {
                    // The message names the user and appends the notes when present, e.g. notes
                    // "bad config" end it with "during a manual step: bad config", while blank
                    // notes end it with a full stop.
                    task.ErrorMessage = OctopusPrincipal.DisplayName + " canceled the deployment during a manual step" + (string.IsNullOrWhiteSpace(manualStep.Notes) ? "." : ": " + manualStep.Notes);
                    task.State = TaskState.Failed;
                }
                else
                {
                    // A proceed resumes the task instead of failing it.
                    task.Resume();
                }
            }

            return RedirectToAction("Show", "Deployments", new { slug, releaseVersion, id = deployment.Id });
        }
    }
}
