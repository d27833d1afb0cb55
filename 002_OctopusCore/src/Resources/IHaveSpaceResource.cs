/*
 * Resource whose SpaceId can be both read and assigned.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public interface IHaveSpaceResource
    {
        SpaceId SpaceId { get; set; }
    }
}
