/*
 * Lets administrators view storage details, change the backup schedule and start a manual backup.
 * Reading and schedule changes go through model builders and ChangeBackupScheduleCommand using the
 * injected session. A manual backup is queued as a Task document, and the user is then sent to
 * that task's page in the root area.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Areas.Configuration.Models.Storage;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class StorageController : OctopusController
    {
        readonly IDocumentSession session;

        public StorageController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            var builder = new IndexModelBuilder(session);
            var model = builder.Build(HttpContext);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult TakeBackup()
        {
            // The administrator check is made again inside the action, in addition to the
            // restriction from the class attribute.
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            // The task is stored and saved before redirecting so that it has an Id for the route.
            // The area is set to empty so that the Tasks controller is looked up outside this
            // area.
            var task = new Task("Backup", "Manual database backup", "", DateTimeOffset.UtcNow);
            session.Store(task); 
            session.SaveChanges();
            
            return RedirectToAction("Show", "Tasks", new { id = task.Id, area = "" });
        }

        public ActionResult EditBackup()
        {
            var builder = new ChangeBackupScheduleViewModelBuilder(session);
            var model = builder.Build();
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult EditBackup(ChangeBackupScheduleViewModel model)
        {
            if (!ModelState.IsValid)
            {
                var builder = new ChangeBackupScheduleViewModelBuilder(session);
                model = builder.Rebuild(model);
                return View(model);
            }

            var command = new ChangeBackupScheduleCommand(session);
            command.Execute(model);
            TempData.FlashSuccess("Backup settings have been updated.");
            
            return RedirectToAction("Index");
        }
    }
}
