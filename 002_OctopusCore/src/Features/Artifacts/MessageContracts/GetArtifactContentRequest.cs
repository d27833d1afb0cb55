/*
 * Request for the stored file content of one artifact, named by its Id within a space, answered
 * with a GetArtifactContentResponse holding a stream.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactContentRequest : IRequest<GetArtifactContentRequest, GetArtifactContentResponse>
    {
        protected GetArtifactContentRequest()
        {
        }

        /// <summary>
        /// Space comes first and artifact id second, matching the other artifact requests.
        /// </summary>
        public GetArtifactContentRequest(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        [Required] public SpaceId SpaceId { get; set; }
        [Required] public string Id { get; set; }
    }
}
