/*
 * Message contracts for clearing a space's logo. The command names the space by a required
 * SpaceId, and the response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class ClearSpaceLogoCommand : ICommand<ClearSpaceLogoCommand, ClearSpaceLogoResponse>
    {
        /// <summary>
        /// This protected parameterless constructor limits construction without a SpaceId to
        /// derived types and reflection-based deserializers.
        /// </summary>
        protected ClearSpaceLogoCommand() { }
        public ClearSpaceLogoCommand(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class ClearSpaceLogoResponse
    {
        public ClearSpaceLogoResponse()
        {
        }
    }
}
