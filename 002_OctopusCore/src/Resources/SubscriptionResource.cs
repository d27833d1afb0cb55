/*
 * Describes a named, space-scoped subscription with a type, a disabled flag and its event
 * notification settings. It is exchanged as a message contract.
 */
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

[MessageContract]
public class SubscriptionResource : Resource, INamedResource, IHaveSpaceResource
{
    public SubscriptionResource()
    {
        // Starts with an empty notification settings object, so the property is not null right
        // after construction.
        EventNotificationSubscription = new EventNotificationSubscriptionResource();
    }

    [MustBeAValidName]
    public string Name { get; set; }
    public SubscriptionType Type { get; set; }

    public bool IsDisabled { get; set; }

    public EventNotificationSubscriptionResource EventNotificationSubscription { get; set; }
    public SpaceId SpaceId { get; set; }
}
