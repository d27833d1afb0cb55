/*
 * Serves one read-only route that lists every machine role, computed by a custom action whose
 * declared resource type is the deployment target resource.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class MachineRolesNancyModule : OctopusNancyModule
    {
        public MachineRolesNancyModule() : base(RouteScoping.Space)
        {
            Get["/machineroles/all"] =
                () => CustomAction<DeploymentTargetResource, MachineRolesListAllAction>()
                    .WithTableDataVersionCacheRule(new TableDataVersionTagProvider<DeploymentTarget>())
                    .WithDescription("Gets all machine roles that have been defined in this Octopus installation. The result will be a string array.");
        }
    }
}
