/*
 * Returns the reference data that authorized users need: role names in use, environment names and
 * the user custom variables. They are sent as one named JSON result.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Shared.Contracts;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class ReferenceDataController : OctopusController
    {
        readonly IDocumentSession session;

        public ReferenceDataController(IDocumentSession session)
        {
            this.session = session;
        }

        public JsonStaticDataResult Data()
        {
            // Roles come from the RolesInUse index and environments from a plain document query.
            // Both pass through the same WaitForAges and FetchAll extensions before being listed.
            var roles = session.Query<RolesInUse.Result, RolesInUse>().WaitForAges().FetchAll().ToList();
            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll().ToList();

            return new JsonStaticDataResult(
                "ReferenceData",
                new
                {
                    Roles = roles.Select(r => r.Role).OrderBy(r => r).ToArray(),
                    Environments = environments.Select(e => e.Name).ToArray(),
                    CustomVariables = SpecialVariables.GetUserVariables()
                });
        }
    }
}
