/*
 * Command that supplies new file content for an existing artifact as a stream, answered with an
 * empty UploadArtifactContentResponse.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class UploadArtifactContentCommand : ICommand<UploadArtifactContentCommand, UploadArtifactContentResponse>
    {
        /// <summary>
        /// Unlike the other artifact contracts, this one has no parameterless constructor, so every
        /// instance needs a space, an id and a stream when it is created.
        /// </summary>
        public UploadArtifactContentCommand(SpaceId spaceId, string id, Stream contentStream)
        {
            SpaceId = spaceId;
            Id = id;
            ContentStream = contentStream;
        }

        [Required] public SpaceId SpaceId { get; set; }
        [Required] public string Id { get; set; }
        [Required] public Stream ContentStream { get; set; }
    }
}
