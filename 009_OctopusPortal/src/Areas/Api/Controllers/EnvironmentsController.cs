/*
 * Exposes deployment environments over the JSON API: listing, reading, creating, editing, deleting
 * and reordering them, plus listing the machines in one environment. Changing an environment's
 * SortOrder is the only way its position is kept; listing reads environments back in that order.
 * Creating, deleting and sorting require an Octopus administrator, while editing is checked
 * against permission for that one environment.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Indexes.MachinesByEnvironment;
using Octopus.Core.Model.Security;
using Octopus.Core.Util;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;
using Raven.Client;
using Octopus.Core.Model;
using Raven.Client.Linq;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [OctopusAuthorize, JsonErrors]
    public class EnvironmentsController : OctopusController
    {
        private readonly IDocumentSession session;

        public EnvironmentsController(IDocumentSession session)
        {
            this.session = session;
        }

        public JsonNetResult Index(int skip = 0, int take = 1000)
        {
            // Environments are paged after ordering by SortOrder, so skip and take count positions
            // in the user-defined order.
            var environments = session.Query<Core.Model.DeploymentEnvironment>()
                                      .OrderBy(e => e.SortOrder)
                                      .Skip(skip).Take(take).ToList();
                                                             
            return JsonNet(environments.Select(EnvironmentResource.CreateFrom));
        }

        public JsonNetResult Get(string id)
        {
            var environment = session.Load<Core.Model.DeploymentEnvironment>(id);
            return JsonNet(EnvironmentResource.CreateFrom(environment));
        }

        [HttpGet]
        public JsonNetResult Machines(string id)
        {
            // The MachinesByEnvironment index yields rows that pair an environment id with a
            // machine id; including MachineId lets the Load for each row be answered from the
            // session instead of another request.
            var machines = session.Query<MachinesByEnvironment.Result, MachinesByEnvironment>()
                .Include(m => m.MachineId)
                .AsProjection<MachinesByEnvironment.Result>()
                .Where(m => m.EnvironmentId == id)
                .FetchAll()
                .Select(m => session.Load<Machine>(m.MachineId));

            return JsonNet(machines.Select(MachineResource.CreateFrom).ToList());
        }

        [HttpPost]
        public JsonNetResult Add(EnvironmentResource resource)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            var environment = new Core.Model.DeploymentEnvironment(resource.Name, resource.Description);
            // The new environment goes last: with three existing environments ordered 0, 1 and 2,
            // the count gives it SortOrder 3.
            environment.SortOrder = session.Query<Core.Model.DeploymentEnvironment>().Count();
            session.Store(environment);
            session.SaveChanges();

            return JsonNetCreated(EnvironmentResource.CreateFrom(environment));
        }

        [HttpPut]
        public JsonNetResult Edit(EnvironmentResource resource)
        {
            OctopusPrincipal.VerifyAuthorizedFor<EnvironmentsEditPermission>(resource.Id);

            var environment = session.Load<Core.Model.DeploymentEnvironment>(resource.Id);
            // The resource copies its own fields onto the loaded document, which is then mapped
            // back so the response shows the stored state.
            resource.ApplyChanges(environment);

            return JsonNetSuccess(EnvironmentResource.CreateFrom(environment));
        }

        [HttpDelete]
        public JsonNetResult Delete(string id)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            var environment = session.Load<Core.Model.DeploymentEnvironment>(id);
            session.Delete(environment);

            return JsonNetDeleted();
        }

        [HttpPost]
        public JsonNetResult Sort(string[] environmentIds)
        {
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            // All environments are loaded at once so each posted id is matched in memory rather
            // than by a query per id.
            var environments = session.Query<Core.Model.DeploymentEnvironment>().ToList();
            for(var i = 0; i < environmentIds.Length; i++)
            {
                // An environment's SortOrder becomes its index in the posted array, so
                // ["Environments-3", "Environments-1"] gives 0 and 1. Ids with no match are
                // skipped, and environments left out of the array keep their old value.
                var environment = environments.FirstOrDefault(x => x.Id == environmentIds[i]);
                if (environment != null)
                    environment.SortOrder = i;
            }

            return JsonNetSuccess();
        }
    }
}
