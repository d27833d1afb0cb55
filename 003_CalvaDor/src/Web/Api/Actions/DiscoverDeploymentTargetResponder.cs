/*
 * Supplies the links for a deployment target discovery response. The constructor passes the store,
 * the Halibut runtime and the principal to DiscoverMachineResponder. GetLinks returns a self link
 * to the discover route for the given host and port, which may be null, and a "Create" link to the
 * machine template route, which takes no parameters.
 */
using Halibut;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Routes.Api;
using Octopus.Core.Util;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Api.Actions
{
    public class DiscoverDeploymentTargetResponder : DiscoverMachineResponder<DiscoverDeploymentTargetResponder>
    {
        private readonly MachineRoutes machineRoutes;

        public DiscoverDeploymentTargetResponder(IOctopusRelationalStore relationalStore, HalibutRuntime halibut, MachineRoutes machineRoutes, ISinglePartitionPrincipal singlePartitionPrincipal) : base(relationalStore, halibut, singlePartitionPrincipal)
        {
            this.machineRoutes = machineRoutes;
        }

        protected override Data.Model.LinkCollection GetLinks(string host, int? port)
        {
            return Data.Model.LinkCollection.Self(UrlTemplate.Resolve(machineRoutes.Discover, new {host, port}))
                .Add("Create", UrlTemplate.Resolve(machineRoutes.Template, new { }));
        }
    }
}
