/*
 * Builds the links for a deployment target's connection status response. The constructor hands the
 * store and log factory to ConnectionStatusResponder. GetLinks returns a self link to the
 * machine's connection route and a "Machine" link to its main route, both resolved with
 * machine.Id.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Communications.Diagnostics;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentTargetConnectionStatusResponder : ConnectionStatusResponder<DeploymentTargetConnectionStatusResponder, DeploymentTarget>
    {
        readonly MachineRoutes machineRoutes;

        public DeploymentTargetConnectionStatusResponder(IOctopusRelationalStore relationalStore, ICommunicationLogFactory logFactory, MachineRoutes machineRoutes) : base(relationalStore, logFactory)
        {
            this.machineRoutes = machineRoutes;
        }

        protected override Data.Model.LinkCollection GetLinks(Machine machine)
        {
            return Data.Model.LinkCollection.Self(UrlTemplate.Resolve(machineRoutes.GetConnection, new { id = machine.Id }))
                .Add("Machine", UrlTemplate.Resolve(machineRoutes.Get, new { id = machine.Id }));
        }
    }
}
