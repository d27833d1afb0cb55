/*
 * Hands out a LazyAllSpacePartitions bound to the given definition and the injected spaces cache,
 * so no space lookup happens until a partition query is made.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    public class SpacePartitionsFactory : ISpacePartitionsFactory
    {
        readonly ISpacesCache spacesCache;

        public SpacePartitionsFactory(ISpacesCache spacesCache)
        {
            this.spacesCache = spacesCache;
        }

        public IAllSpacePartitions FromSpacePartitionsDefinition(SpacePartitionsDefinition definition)
        {
            return new LazyAllSpacePartitions(definition, spacesCache);
        }
    }
}
