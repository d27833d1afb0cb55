/*
 * Serves the configuration area's start page and a setup checklist for administrators.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Areas.Configuration.Models.Overview;
using Raven.Client.Linq;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class OverviewController : OctopusController
    {
        readonly IDocumentSession session;

        public OverviewController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Checklist()
        {
            var model = new ChecklistModel();
            // Each flag comes from its own query: any feed, any machine, and more than one active
            // user. A server with one active user and several inactive users still reports
            // HasMoreThanOneUser as false.
            model.HasAddedSources = session.Query<Feed>().WaitForAges().Any();
            model.HasSetupMachines = session.Query<Machine>().WaitForAges().Any();
            model.HasMoreThanOneUser = session.Query<User>().WaitForAges().Count(u => u.IsActive) > 1;
            return View(model);
        }
    }
}
