/*
 * Command naming one artifact by space and Id. Its handler returns the updated ArtifactResource
 * directly instead of a separate response type, and it carries no field values to change.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class ModifyArtifactCommand : ICommand<ModifyArtifactCommand, ArtifactResource>
    {
        protected ModifyArtifactCommand()
        {
        }

        public ModifyArtifactCommand(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required] public SpaceId SpaceId { get; set; }
        [Required] public string Id { get; set; }
    }
}
