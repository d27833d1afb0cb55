/*
 * Provides admin-only pages for retention policies: listing them, editing through a view-model
 * builder and save command, deleting them, and queuing a task that applies them. Deleting a policy
 * points every project group that used it at the keep-all policy.
 */
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Areas.Configuration.Models.RetentionPolicies;
using Raven.Client;
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class RetentionPoliciesController : OctopusController
    {
        readonly IDocumentSession session;

        public RetentionPoliciesController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            // Ordering on IsReadOnly puts false first, so editable policies are listed before
            // read-only ones, with each set sorted by name.
            var policies = session.Query<RetentionPolicy>().FetchAll().OrderBy(policy => policy.IsReadOnly).ThenBy(policy => policy.Name);
            return View(new RetentionPoliciesModel(policies.Select(RetentionPolicyResource.CreateFrom).ToList()));
        }

        public ViewResult Edit(string id)
        {
            var viewModel = new EditRetentionPolicyViewModelBuilder(session).CreateFrom(id);
            return View(viewModel);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditRetentionPolicyViewModel model)
        {
            // An invalid post rebuilds the view model from the submitted values instead of saving.
            if (!ModelState.IsValid)
                return View(new EditRetentionPolicyViewModelBuilder(session).Rebuild(model));

            new SaveRetentionPolicyCommand(session).Execute(model);
            TempData.FlashSuccess("The retention policy has been saved");

            return RedirectToAction("Index");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            var policy = session.Load<RetentionPolicy>(id);
            // Read-only policies throw instead of being deleted.
            if (policy.IsReadOnly)
                throw new Exception("This policy cannot be deleted");

            session.Delete(policy);
            var groups = session.Query<Core.Model.ProjectGroup>().WaitForAges().FetchAll();
            // Group policy ids are compared without regard to case, and matching groups fall back
            // to the keep-all policy.
            foreach (var group in groups.Where(p => string.Equals(p.RetentionPolicyId, policy.Id, StringComparison.OrdinalIgnoreCase)))
            {
                group.RetentionPolicyId = RetentionPolicy.KeepAllId;
            }
            return RedirectToAction("Index");
        }

        [HttpPost]
        public ActionResult ApplyPolicies()
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            // The task is only recorded here. It is saved so that its id exists for the redirect
            // to the task page in the root area.
            var task = new Core.Model.Task("Retention", "Apply retention policies", "", DateTime.UtcNow);
            session.Store(task);
            session.SaveChanges();
            return RedirectToAction("Show", "Tasks", new {id = task.Id, area = ""});
        }
    }
}
