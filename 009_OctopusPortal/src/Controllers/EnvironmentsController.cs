/*
 * Lists deployment environments with their machines and starts background tasks that check machine
 * health or upgrade Tentacles. The two POST actions only store a Task document and then redirect
 * to the Tasks page for it. Permissions are checked through OctopusPrincipal before anything is
 * stored.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.ViewModels.Environments;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class EnvironmentsController : OctopusController
    {
        private readonly IDocumentSession session;

        public EnvironmentsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            // Both lists are fetched in full through WaitForAges and FetchAll, and the model
            // builder pairs machines with environments.
            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();
            var machines = session.Query<Machine>().WaitForAges().FetchAll();
            var certificate = session.Load<Certificate>(Certificate.SingletonId);

            var model = new EnvironmentListModelBuilder().CreateFrom(environments, machines, certificate);

            // The builder decides whether any machine runs an old Tentacle, and the warning text
            // points to the Upgrade and CheckHealth actions below.
            if (model.IsUpgradeSuggested)
            {
                ViewData.FlashWarning("One or more of your machines appear to be running old versions of Octopus Tentacle. " +
                                      @"Please use the ""Upgrade all"" button to upgrade them. " +
                                      @"Or, use the ""Check health"" button to refresh the version numbers.");
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult CheckHealth()
        {
            // Either permission is enough: creating deployments for any project and environment,
            // or editing machines.
            if (!OctopusPrincipal.IsAuthorizedFor<DeploymentCreatePermission>(Project.Any, DeploymentEnvironment.Any) &&
                !OctopusPrincipal.IsAuthorizedFor<MachinesEditPermission>())
                OctopusPrincipal.NotAllowed();

            var task = new Task("Health", "Manual health check", "", System.DateTime.UtcNow);

            session.Store(task);
            // Saving before redirecting ensures the task is persisted before the redirect that
            // passes task.Id to Tasks/Show.
            session.SaveChanges();

            return RedirectToAction("Show", "Tasks", new {id = task.Id});
        }

        [HttpPost]
        public ActionResult Upgrade()
        {
            // Unlike the health check, upgrading every Tentacle requires administrator rights.
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            var task = new Task("Upgrade", "Upgrade all Tentacles", "", System.DateTime.UtcNow);

            session.Store(task);
            session.SaveChanges();

            return RedirectToAction("Show", "Tasks", new {id = task.Id});
        }
    }
}
