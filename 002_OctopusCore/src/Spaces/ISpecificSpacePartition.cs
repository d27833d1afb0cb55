/*
 * A space partition tied to one space, exposing both its SpaceId and the Space itself.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Security;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public interface ISpecificSpacePartition : ISpacePartition
    {
        SpaceId SpaceId { get; }
        Space Space { get; }
    }
}
