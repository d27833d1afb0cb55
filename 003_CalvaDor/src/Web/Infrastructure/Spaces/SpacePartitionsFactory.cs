/*
 * Creates a new LazyAllSpacePartitions per definition over the one shared spaces cache; nothing is
 * read until the result is first queried.
 */
using Octopus.Core.Spaces;
using CalvaDor.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpacePartitionsFactory : ISpacePartitionsFactory
    {
        private readonly ISpacesCache spacesCache;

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
