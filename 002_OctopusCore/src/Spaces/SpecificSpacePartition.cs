/*
 * Wraps one space as a partition, holding the space and its id converted once to SpaceId.
 */
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public class SpecificSpacePartition(Space space) : ISpecificSpacePartition
    {
        public SpaceId SpaceId { get; } = space.Id.ToSpaceId();

        public Space Space { get; } = space;
    }
}
