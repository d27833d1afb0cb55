/*
 * Command to delete one artifact, named by its Id within a space, answered with an empty
 * DeleteArtifactResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class DeleteArtifactCommand : ICommand<DeleteArtifactCommand, DeleteArtifactResponse>
    {
        protected DeleteArtifactCommand()
        {
        }

        /// <summary>
        /// Arguments come space first, then artifact id, the same order as the other
        /// single-artifact contracts.
        /// </summary>
        public DeleteArtifactCommand(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required] public SpaceId SpaceId { get; set; }
        [Required] public string Id { get; set; }
    }
}
