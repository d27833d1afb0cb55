/*
 * Request for a single artifact, named by its Id within a space, answered with a
 * GetArtifactByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactByIdRequest : IRequest<GetArtifactByIdRequest,
        GetArtifactByIdResponse>
    {
        /// <summary>
        /// Takes the space first and the id second, although the body assigns them in the opposite
        /// order.
        /// </summary>
        public GetArtifactByIdRequest(SpaceId spaceId, string id)
        {
            Id = id;
            SpaceId = spaceId;
        }

        protected GetArtifactByIdRequest()
        {
        }
        [Required] public SpaceId SpaceId { get; set; }
        [Required] public string Id { get; set; }
    }
}
