/*
 * V2 delete command carrying space, project and channel ids, each marked required.
 * DeleteChannelCommandHandler fills ProjectId from the stored channel, and
 * DeleteChannelCommandV2Handler reads only Id to find and remove the document.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class DeleteChannelCommandV2 : ICommand<DeleteChannelCommandV2, DeleteChannelResponseV2>, ISpaceScoped
    {
        protected DeleteChannelCommandV2()
        {
        }

        public DeleteChannelCommandV2(SpaceId spaceId,
            ProjectId projectId,
            ChannelId id)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public ProjectId ProjectId { get; set; }
        [Required]
        public ChannelId Id { get; set; }
    }
}
