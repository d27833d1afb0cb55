/*
 * Reply to GetArtifactByIdRequest holding the requested artifact as an ArtifactResource, whose
 * property is marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactByIdResponse
    {
        protected GetArtifactByIdResponse()
        {
        }

        public GetArtifactByIdResponse(ArtifactResource artifact)
        {
            Artifact = artifact;
        }

        [Required]
        public ArtifactResource Artifact { get; set; }
    }
}
