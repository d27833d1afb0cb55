/*
 * Not-found error for a space, which records the missing SpaceId as the entity id.
 */
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public class SpaceNotFoundException : EntityNotFoundException
    {
        public SpaceNotFoundException(SpaceId spaceId)
        {
            WithEntityId(spaceId);
        }
    }
}
