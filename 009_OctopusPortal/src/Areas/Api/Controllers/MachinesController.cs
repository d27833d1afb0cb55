/*
 * Exposes deployment target machines over the JSON API: listing, reading, registering, editing and
 * deleting them. Every change checks MachinesEditPermission without naming a machine, so it is a
 * single grant for all machines. The posted MachineResource supplies the name, the parsed URI, the
 * thumbprint, and the environment and role lists, which replace the machine's current ones as a
 * whole.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Core.Services;
using Octopus.Portal.Application;
using Raven.Client;
using System.Web.Mvc;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors, OctopusAuthorize]
    public class MachinesController : OctopusController
    {
        private readonly IDocumentSession session;
        
        public MachinesController(IDocumentSession session)
        {
            this.session = session;
        }
        
        public JsonNetResult Index(int skip = 0, int take = 128)
        {
            // Machines are sorted by name before paging, so skip and take step through a steady
            // alphabetical order; the default page holds 128.
            var machines = session.Query<Core.Model.Machine>().OrderBy(m => m.Name).Skip(skip).Take(take).ToList();
            return JsonNet(machines.Select(m => MachineResource.CreateFrom(m)));
        }

        public JsonNetResult Get(string id)
        {
            var machine = session.Load<Core.Model.Machine>(id);
            return JsonNet(MachineResource.CreateFrom(machine));
        }

        [HttpPost]
        public JsonNetResult Add(MachineResource resource)
        {
            OctopusPrincipal.VerifyAuthorizedFor<MachinesEditPermission>();
            // ParseUri turns the resource's address into the Uri the Machine constructor needs.
            var machine = new Core.Model.Machine(resource.Name, resource.ParseUri(), resource.Thumbprint);
            // ReplaceAll swaps out the whole list, so the posted environment ids and roles become
            // the complete sets and are not merged into earlier ones.
            machine.Environments.ReplaceAll(resource.EnvironmentIds);
            machine.Roles.ReplaceAll(resource.Roles);
            session.Store(machine);

            return JsonNetCreated(MachineResource.CreateFrom(machine));
        }

        [HttpPut]
        public JsonNetResult Edit(MachineResource resource)
        {
            OctopusPrincipal.VerifyAuthorizedFor<MachinesEditPermission>();

            // An existing machine is loaded by the resource's id and overwritten field by field,
            // including the Disabled flag that Add never sets.
            var machine = session.Load<Core.Model.Machine>(resource.Id);
            machine.Name = resource.Name;
            machine.Uri = resource.ParseUri();
            machine.Thumbprint = resource.Thumbprint;
            machine.Environments.ReplaceAll(resource.EnvironmentIds);
            machine.Roles.ReplaceAll(resource.Roles);
            machine.Disabled = resource.Disabled;

            return JsonNetSuccess(MachineResource.CreateFrom(machine));
        }

        [HttpDelete]
        public JsonNetResult Delete(string id)
        {
            OctopusPrincipal.VerifyAuthorizedFor<MachinesEditPermission>();

            var machine = session.Load<Core.Model.Machine>(id);
            session.Delete(machine);

            return JsonNetDeleted();
        }
    }
}
