/*
 * Message contract for the space-scoped delete command, carrying space and channel ids;
 * DeleteChannelCommandHandler turns it into DeleteChannelCommandV2 after loading the channel's
 * project.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class DeleteChannelCommand : ICommand<DeleteChannelCommand, DeleteChannelResponse>, ISpaceScoped
    {
        /// <summary>
        /// The parameterless constructor leaves both ids unset; they can still be assigned through
        /// their public setters.
        /// </summary>
        protected DeleteChannelCommand()
        {
        }

        public DeleteChannelCommand(SpaceId spaceId,
            ChannelId id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public ChannelId Id { get; set; }
    }
}
