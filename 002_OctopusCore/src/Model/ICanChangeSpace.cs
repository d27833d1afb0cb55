/*
 * A type that may have a space and can be moved to another one.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model
{
    public interface ICanChangeSpace : IMayHaveSpace
    {
        void ChangeSpaceId(SpaceId spaceId);
    }
}
