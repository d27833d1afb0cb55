/*
 * Command contract that names one subscription to delete by its id and the space it belongs to;
 * its response type is DeleteSubscriptionResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class DeleteSubscriptionCommand : ICommand<DeleteSubscriptionCommand, DeleteSubscriptionResponse>, ISpaceScoped
    {
        protected DeleteSubscriptionCommand()
        {
        }
        
        public DeleteSubscriptionCommand(SubscriptionId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }
        
        /// <summary>
        /// SpaceId starts at its default through default! until the constructor or a setter assigns
        /// it.
        /// </summary>
        [Required] public SpaceId SpaceId { get; set; } = default!;
        [Required] public SubscriptionId Id { get; set; }
    }
}
