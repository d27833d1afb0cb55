/*
 * Command contract for creating a subscription in a space, carrying its name, event notification
 * settings and disabled flag; it pairs with CreateSubscriptionResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class CreateSubscriptionCommand : ICommand<CreateSubscriptionCommand, CreateSubscriptionResponse>, IHaveSpaceResource
    {
        /// <summary>
        /// IsDisabled is not a constructor argument, so it stays false unless set afterwards.
        /// </summary>
        public CreateSubscriptionCommand(SpaceId spaceId, string name, EventNotificationSubscriptionResource eventNotificationSubscription)
        {
            SpaceId = spaceId;
            Name = name;
            EventNotificationSubscription = eventNotificationSubscription;
        }
        protected CreateSubscriptionCommand() { }

        [Required] public SpaceId SpaceId { get; set; }
        /// <summary>
        /// Name is nullable here even though it is marked Required.
        /// </summary>
        [Required] public string? Name { get; set; }
        [Optional] public bool IsDisabled { get; set; }
        [Required] public EventNotificationSubscriptionResource EventNotificationSubscription { get; set; }
    }
}
