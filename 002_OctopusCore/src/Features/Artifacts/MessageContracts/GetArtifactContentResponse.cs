/*
 * Reply to GetArtifactContentRequest that pairs the artifact's file name with a stream of its
 * content.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactContentResponse
    {
        protected GetArtifactContentResponse()
        {
        }

        /// <summary>
        /// The stream is kept as passed in, without being read or copied here, so its position and
        /// lifetime stay with whoever created it.
        /// </summary>
        public GetArtifactContentResponse(string fileName, Stream artifactContentStream)
        {
            FileName = fileName;
            ArtifactContentStream = artifactContentStream;
        }

        [Required] public string FileName { get; set; }
        [Required] public Stream ArtifactContentStream { get; set; }
    }
}
