/*
 * Reply to CreateArtifactCommand carrying the newly created artifact as an ArtifactResource, which
 * outside code can only supply through the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class CreateArtifactResponse
    {
        protected CreateArtifactResponse()
        {
        }

        public CreateArtifactResponse(ArtifactResource artifactResource)
        {
            ArtifactResource = artifactResource;
        }

        [Required]
        public ArtifactResource ArtifactResource { get; set; }
    }
}
