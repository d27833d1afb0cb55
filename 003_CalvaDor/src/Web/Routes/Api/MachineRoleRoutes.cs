/*
 * Builds the single space-scoped route listing all machine roles; it takes no parameters.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class MachineRoleRoutes : SpaceScopedRoutes
    {
        public MachineRoleRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Index => Route("machineroles/all");
    }
}
