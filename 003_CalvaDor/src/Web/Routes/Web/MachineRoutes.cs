/*
 * Builds the link to one machine's settings page in the app, prefixed with the current space by
 * SpaceScopedRoutes.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class MachineRoutes : SpaceScopedRoutes
    {
        public MachineRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("infrastructure/machines/{id}/settings");
    }
}
