/*
 * Maps an optional route space id to a partitions definition: null selects the default space, and
 * any other string, empty included, selects that specific space.
 */
using JetBrains.Annotations;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public static class SpaceRequestParameterConvention
    {
        public static SpacePartitionsDefinition ResolveSpacePartitionsDefinition([CanBeNull] string spaceIdFromRoute)
        {
            if (spaceIdFromRoute == null)
                return SpacePartitionsDefinition.DefaultSpace();

            return SpacePartitionsDefinition.SpecificSpace(spaceIdFromRoute.ToSpaceId());
        }
    }
}
