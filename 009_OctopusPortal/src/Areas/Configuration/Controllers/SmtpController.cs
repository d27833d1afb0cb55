/*
 * Provides an admin-only form for the singleton SMTP configuration. GET builds a settings model
 * from the stored document, and POST hands valid input to ChangeSmtpSettingsCommand.
 */
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Areas.Configuration.Models.Smtp;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class SmtpController : OctopusController
    {
        readonly IDocumentSession session;

        public SmtpController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            var model = new SmtpSettingsModelBuilder().CreateFrom(session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId));
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Index(SmtpSettingsModel model)
        {
            // Invalid input returns the same model to the form, so validation errors show without
            // anything being changed.
            if (!ModelState.IsValid)
                return View(model);

            string taskId;
            // The command may hand back a task id. When it does, the user is sent to that task's
            // page, otherwise back to this form, and the success message is shown either way.
            new ChangeSmtpSettingsCommand(session).Execute(model, out taskId);
            TempData.FlashSuccess("SMTP settings have been updated.");
            if (!string.IsNullOrWhiteSpace(taskId))
                return RedirectToAction("Show", "Tasks", new {area = "", id = taskId});

            return RedirectToAction("Index");
        }
    }
}
