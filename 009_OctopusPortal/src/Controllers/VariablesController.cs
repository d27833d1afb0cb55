/*
 * Shows and saves a project's variables. The GET builds a VariablesModel for the project and the
 * current principal. The POST either rebuilds that model on invalid input or hands it to
 * SaveVariablesCommand, then redirects back to Index with a warning flash.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Core.Model;
using Octopus.Portal.ViewModels.Variables;
using Octopus.Portal.Application;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class VariablesController : OctopusController
    {
        readonly IDocumentSession session;

        public VariablesController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index(string slug)
        {
            var project = FindBySlug(slug);

            var model = new VariablesModelBuilder(session, OctopusPrincipal).CreateFrom(project);

            return View(model);
        }

        /// <summary>
        /// ValidateInput(false) lets posted values with markup-like text pass request validation,
        /// while the anti-forgery token is still required.
        /// </summary>
        [HttpPost, ValidateInput(false), ValidateAntiForgeryToken]
        public ActionResult Index(string slug, VariablesModel model)
        {
            var project = FindBySlug(slug);

            if (!ModelState.IsValid)
            {
                model = new VariablesModelBuilder(session, OctopusPrincipal).Rebuild(model, project);
                return View(model);
            }

            new SaveVariablesCommand(session, OctopusPrincipal).Execute(model, project);

            TempData.FlashWarning(@"The variables have been saved. Please note that **you will need to create a new release** for these changes to be picked up.");
            return RedirectToAction("Index", new { slug });
        }

        Project FindBySlug(string slug)
        {
            // FirstOrDefault returns null when no project has the slug, and that null is passed on
            // unchanged to the builder or the command.
            return session.Query<Project>().FirstOrDefault(p => p.Slug == slug);
        }
    }
}
