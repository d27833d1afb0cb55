/*
 * Serves the signed-in dashboard: counts of environments and projects, a release matrix partial
 * built from the current user's saved preferences, and a page showing the licence compliance
 * result.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Licensing;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.ViewModels.Dashboard;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class DashboardController : OctopusController
    {
        private readonly IDocumentSession session;
        private readonly ILicenseComplianceChecker complianceChecker;

        public DashboardController(IDocumentSession session, ILicenseComplianceChecker complianceChecker)
        {
            this.session = session;
            this.complianceChecker = complianceChecker;
        }

        public ActionResult Index()
        {
            ViewBag.EnvironmentCount = session.Query<DeploymentEnvironment>().Count();
            ViewBag.ProjectCount = session.Query<Project>().Count();

            return View();
        }

        public ActionResult ReleaseMatrix()
        {
            var builder = new ReleaseMatrixBuilder(session);
            // Preferences are keyed by the current principal's Id through
            // UserPreferences.GetPreferenceId.
            var preferences = session.Load<UserPreferences>(UserPreferences.GetPreferenceId(OctopusPrincipal.Id));
            ReleaseMatrixModel matrix = builder.Create(preferences);
            return PartialView(matrix);
        }

        public ActionResult LicenseRequired()
        {
            // The compliance check result is passed straight to the view as its model.
            return View(complianceChecker.CheckCompliance());
        }
    }
}
