/*
 * Serves the pages for listing, adding, editing, reordering and deleting a project's deployment
 * steps, with the project always found by the slug in the request. Every action loads the project
 * through the injected RavenDB session. Each step kind uses the same pair of actions. The GET
 * builds a new-step model when the id is empty and an edit model for the matching step otherwise.
 * The POST either rebuilds and redisplays the form on invalid input, or saves through the model
 * and redirects to Index with a flash message. Sort and Delete change the project's step list
 * directly and store a ProjectEditedEvent in the same SaveChanges call.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Steps;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class StepsController : OctopusController
    {
        /// <summary>
        /// One session serves each controller instance, so loads, stored events and SaveChanges
        /// within an action all share its tracked state.
        /// </summary>
        readonly IDocumentSession session;

        public StepsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index(string slug)
        {
            var project = session.LoadProjectBySlug(slug);
            var model = IndexModel.CreateFrom(session, project);
            return View(model);
        }
        
        /// <summary>
        /// Shows the step-type picker, and the chosen type comes back to the POST overload below.
        /// </summary>
        public ActionResult Add(string slug)
        {
            var project = session.LoadProjectBySlug(slug);
            return View(ProjectResource.CreateFrom(project));
        }

        [HttpPost]
        public ActionResult Add(string slug, string stepType)
        {
            // The posted stepType is used as the action name, so it has to equal one of the step
            // actions here. For example, slug "web" with stepType "ScriptStep" redirects to
            // ScriptStep with slug web and no id, which opens a new-step form.
            return RedirectToAction(stepType, new { slug });
        }

        public ActionResult PackageStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // A null, empty or whitespace id means a new step. Otherwise First throws
            // InvalidOperationException when no step has that id, and the cast throws
            // InvalidCastException when the matching step is of another kind.
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditPackageStepModel.CreateNew(session, project)
                            : EditPackageStepModel.CreateFrom(session, project,
                                                              (PackageStep) project.Steps.First(s => s.Id == id));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult PackageStep(EditPackageStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            // On invalid input the posted model is rebuilt against the freshly loaded project and
            // the form is shown again with its errors; nothing is saved on this path.
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            // The model saves itself with the current principal, and the redirect follows only
            // after it returns, so refreshing the resulting page does not post the form again.
            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new {model.Slug});
        }

        public ActionResult ManualStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // Follows the same new-versus-edit choice as PackageStep, where any non-empty id has
            // to name a manual step of this project.
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditManualStepModel.CreateNew(session, project)
                            : EditManualStepModel.CreateFrom(session, project, (ManualStep) project.Steps.First(s => s.Id == id));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult ManualStep(EditManualStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new {model.Slug});
        }

        public ActionResult ScriptStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // Follows the same choice for script steps, where a non-empty id has to name a
            // ScriptStep.
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditScriptStepModel.CreateNew(session, project)
                            : EditScriptStepModel.CreateFrom(session, project, (ScriptStep)project.Steps.First(s => s.Id == id));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult ScriptStep(EditScriptStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new { model.Slug });
        }

        public ActionResult FtpStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // Uses the same pattern for FileTransferProtocolStep, which is reached through the
            // FtpStep action name.
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditFileTransferProtocolStepModel.CreateNew(session, project)
                            : EditFileTransferProtocolStepModel.CreateFrom(session, project, (FileTransferProtocolStep)project.Steps.First(s => s.Id == id));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult FtpStep(EditFileTransferProtocolStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new { model.Slug });
        }

        public ActionResult AzureStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditAzureCloudServicePackageStepModel.CreateNew(session, project)
                            : EditAzureCloudServicePackageStepModel.CreateFrom(session, project, (AzureCloudServicePackageStep) project.Steps.First(s => s.Id == id));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AzureStep(EditAzureCloudServicePackageStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new { model.Slug });
        }

        public ActionResult EmailStep(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);
            // Unlike the other editors, EditEmailStepModel.CreateFrom takes the step before the
            // project.
            var model = String.IsNullOrWhiteSpace(id)
                            ? EditEmailStepModel.CreateNew(session, project)
                            : EditEmailStepModel.CreateFrom(session, (EmailStep)project.Steps.First(s => s.Id == id), project);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult EmailStep(EditEmailStepModel model)
        {
            var project = session.LoadProjectBySlug(model.Slug);
            if (!ModelState.IsValid)
            {
                model.Rebuild(session, project);
                return View(model);
            }

            model.SaveChanges(session, OctopusPrincipal);

            TempData.FlashSuccess("The step has been saved. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new { model.Slug });
        }

        [HttpPost]
        public JsonResult Sort(string slug, string[] ids)
        {
            var project = session.LoadProjectBySlug(slug);

            // Sort and Delete check ProjectEditPermission for this project's id before they change
            // anything.
            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // Steps are ordered by their position in the posted ids, and a step missing from ids
            // gets -1 and moves to the front. OrderBy is stable, so such steps keep their relative
            // order. For example, steps A, B, C with ids [C, A] become B, C, A. ToList
            // materialises the order before the Clear below, because a deferred query would
            // otherwise read the emptied list.
            var steps = project.Steps.OrderBy(p => Array.IndexOf(ids, p.Id)).ToList();
            // The existing Steps collection is refilled in place rather than replaced by a new
            // list.
            project.Steps.Clear();
            foreach (var step in steps)
            {
                project.Steps.Add(step);
            }

            // The event and the reordered project are written by the one SaveChanges call that
            // follows.
            session.Store(new ProjectEditedEvent(project.Id, OctopusPrincipal.Id) { Action = "changed the order of deployment steps" });
            session.SaveChanges();

            return Json("OK");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string slug, string id)
        {
            var project = session.LoadProjectBySlug(slug);

            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // First throws InvalidOperationException when no step has the posted id, so in that
            // case nothing is removed or saved.
            var step = project.Steps.First(s => s.Id == id);

            project.Steps.Remove(step);
            // Variables scoped to the removed step are dropped as well, so none are left referring
            // to a step id that no longer exists.
            project.Variables.RemoveWhere(v => v.StepId == step.Id);

            session.Store(new ProjectEditedEvent(project.Id, OctopusPrincipal.Id) { Action = "deleted a deployment step" });

            // The removal of the step, the removal of its variables and the event are persisted
            // together here.
            session.SaveChanges();

            TempData.FlashSuccess("The step has been deleted. Please note that you will need to create a new release for any changes to be picked up.");
            return RedirectToAction("Index", new {slug});
        }
    }
}
