/*
 * Command to delete one release by its identifier within a space, answered by the empty
 * DeleteReleaseByIdResponse. It declares no constructor, so callers use the implicit parameterless
 * one and then set both required properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class DeleteReleaseByIdCommand : ICommand<DeleteReleaseByIdCommand, DeleteReleaseByIdResponse>
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ReleaseId Id { get; set; }
    }
}
