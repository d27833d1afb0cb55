/*
 * Lists, shows and edits a project's releases, all looked up by project slug and release version.
 * Editing goes through the licence compliance filter and is blocked for disabled projects.
 * UpdateVariables replaces a release's variables with the project's current set, keeping only
 * those whose step the release contains, and records an event naming the current user.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.ViewModels.Releases;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class ReleasesController : OctopusController
    {
        readonly IDocumentSession session;
        public ReleasesController(IDocumentSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Paging defaults to the first 10 releases, and skip and take are passed unchanged to the
        /// model builder.
        /// </summary>
        public ActionResult Index(string slug, string releaseVersion, int skip = 0, int take = 10)
        {
            var project = session.LoadProjectBySlug(slug);
            var indexModel = new IndexModelBuilder(session).CreateFrom(project, skip, take);
            return View(indexModel);
        }

        public ActionResult Show(string slug, string releaseVersion)
        {
            var project = session.LoadProjectBySlug(slug);
            var release = session.LoadReleaseByVersion(project.Id, releaseVersion);
            var model = new ReleaseDetailsModelBuilder(session, OctopusPrincipal).CreateFrom(project, release);
            return View(model);
        }

        [LicenseComplianceFilter]
        public ActionResult Edit(string slug, string releaseVersion)
        {
            var project = session.LoadProjectBySlug(slug);
            // A disabled project cannot have releases edited, so the user is redirected to the
            // Disabled page of ProjectsController.
            if (project.IsDisabled)
                return new RedirectToActionResult(url => url.Action("Disabled", "Projects", new {slug = ""}));

            EditReleaseViewModel model = new EditReleaseViewModelBuilder(session).CreateFrom(project, releaseVersion);
            return View(model);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        [LicenseComplianceFilter]
        public ActionResult Edit(string slug, EditReleaseViewModel model)
        {
            var project = session.LoadProjectBySlug(slug);
            if (!ModelState.IsValid)
            {
                // Rebuild restores whatever the posted form does not carry back, so the form can
                // be shown again with its errors.
                model = new EditReleaseViewModelBuilder(session).Rebuild(model, project);
                return View(model);
            }

            new SaveReleaseCommand(session, OctopusPrincipal).Execute(model, project);
            TempData.FlashSuccess("The release has been saved.");

            // The redirect uses the posted model.Version, so it follows the version as saved.
            return RedirectToAction("Show", new {slug, releaseVersion = model.Version});
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult UpdateVariables(string slug, string releaseVersion)
        {
            var project = session.LoadProjectBySlug(slug);
            var release = session.LoadReleaseByVersion(project.Id, releaseVersion);

            // Updating variables needs release-create permission on this particular project.
            OctopusPrincipal.VerifyAuthorizedFor<ReleaseCreatePermission>(project.Id);

            // Releases without variable-update support are left untouched, and the user is told to
            // create a new release instead.
            if (!release.SupportsVariableUpdates)
            {
                TempData.FlashError("This release was created by a version of Octopus that did not support variable updates. You will need to create a new release.");
                return RedirectToAction("Show", new {slug, releaseVersion});
            }

            release.Variables.Clear();
            // Example: for a release containing steps A and B, project variables scoped to A, to C
            // and to no step give A's and the unscoped ones, while C's is skipped.
            foreach (var projectVariable in project.Variables)
            {
                if (!String.IsNullOrWhiteSpace(projectVariable.StepId) && !release.ContainsStep(projectVariable.StepId))
                    continue;

                // The release receives projectVariable.Duplicate(), not the project's own variable
                // object.
                release.Variables.Add(projectVariable.Duplicate());
            }
            
            // The event records the release, its project, its version and the user who made the
            // change.
            session.Store(new ReleaseVariablesUpdatedEvent(release.Id, project.Id, release.Version, OctopusPrincipal.Id));

            TempData.FlashSuccess("The variables have been updated.");
            return RedirectToAction("Show", new {slug, releaseVersion});
        }
    }
}
