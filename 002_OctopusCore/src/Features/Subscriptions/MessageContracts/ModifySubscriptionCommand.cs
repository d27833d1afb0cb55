/*
 * Command contract carrying the full new state of an existing subscription: space, id, name, event
 * notification settings, disabled flag and type. ModifySubscriptionCommandHandler applies it to
 * the stored subscription.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class ModifySubscriptionCommand : ICommand<ModifySubscriptionCommand, ModifySubscriptionResponse>, IHaveSpaceResource
    {
        /// <summary>
        /// IsDisabled is not a constructor argument and stays false unless set; the handler writes
        /// IsDisabled to the stored subscription either way, so leaving it unset enables the
        /// subscription.
        /// </summary>
        public ModifySubscriptionCommand(SpaceId spaceId, SubscriptionId id, string name, EventNotificationSubscriptionResource eventNotificationSubscription)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            EventNotificationSubscription = eventNotificationSubscription;
        }

        protected ModifySubscriptionCommand()
        {
        }

        [Required] public SpaceId SpaceId { get; set; } = default!;
        [Required] public SubscriptionId Id { get; set; } = default!;
        [Required] public EventNotificationSubscriptionResource EventNotificationSubscription { get; set; } = default!;

        [Required] public string Name { get; set; } = default!;

        [Optional] public bool IsDisabled { get; set; }

        [Optional]
        public SubscriptionType Type { get; set; }
    }
}
