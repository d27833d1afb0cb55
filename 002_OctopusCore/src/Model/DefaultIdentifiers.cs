/*
 * Holds the default SpaceId, created once from "Spaces-1".
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model
{
    public static class DefaultIdentifiers
    {
        public static SpaceId DefaultSpaceId = "Spaces-1".ToSpaceId();
    }
}
