/*
 * Serves the administrator-only pages for listing, editing, deleting and testing feeds, all
 * reading and writing through one injected document session. GET actions hand the work to model
 * builders that turn stored Feed documents into view models. The edit post validates first, then
 * passes the model to SaveFeedCommand, which persists it, and redirects back to the list with a
 * flash message.
 */
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Areas.Configuration.Models.Feeds;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class FeedsController : OctopusController
    {
        readonly IDocumentSession session;

        public FeedsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ViewResult Index()
        {
            var builder = new IndexModelBuilder(session);
            var model = builder.CreateFrom();
            return View(model);
        }

        public ViewResult Edit(string id)
        {
            var builder = new EditFeedViewModelBuilder(session);
            var model = builder.CreateFrom(id);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditFeedViewModel model)
        {
            // On a validation failure the builder's Rebuild clears the password fields before the
            // form is shown again.
            if (!ModelState.IsValid)
            {
                var builder = new EditFeedViewModelBuilder(session);
                return View(builder.Rebuild(model));
            }

            var command = new SaveFeedCommand(session);
            command.Execute(model);
            // The flash message is kept in TempData so it survives the redirect to Index.
            TempData.FlashSuccess("The feed has been saved.");
            return RedirectToAction("Index");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            var feed = session.Load<Feed>(id);
            session.Delete(feed);

            TempData.FlashSuccess("The feed has been deleted. Please update any steps that used the feed.");

            return RedirectToAction("Index");
        }

        public ViewResult Test(string id)
        {
            var feed = session.Load<Feed>(id);

            // Test shows the same plain FeedModel as the list, which carries no password fields.
            var builder = new FeedModelBuilder();
            var model = builder.CreateFrom(feed);
            return View(model);
        }
    }
}
