/*
 * Reply to GetArtifactsRequest carrying the matching artifacts as a ResourceCollection of
 * ArtifactResource items.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactsResponse
    {
        protected GetArtifactsResponse()
        {
        }

        public GetArtifactsResponse(ResourceCollection<ArtifactResource> artifacts)
        {
            Artifacts = artifacts;
        }

        [Required]
        public ResourceCollection<ArtifactResource> Artifacts { get; set; }
    }
}
