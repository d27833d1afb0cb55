/*
 * Maps a stored subscription to its API resource shape. ToSubscriptionResource copies the
 * identity, name, space and disabled flag, and converts the nested event notification settings and
 * the subscription type through further extension methods. It also adds last-modified details from
 * the entity's metadata and builds a self link from the space-scoped subscription route.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.EventNotificationSubscriptionMappings;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using MC = CalvaDor.MessageContracts.Features.Subscriptions;
using SubscriptionType = Octopus.Core.Resources.SubscriptionType;

namespace Octopus.Core.Features.Subscriptions.Mapping
{
    public static class SubscriptionExtensionMethods
    {
        public static SubscriptionResource ToSubscriptionResource(this Subscription source)
        {
            // Metadata is read once and supplies both last-modified fields.
            var metadata = source.GetMetadata();

            // The self link resolves the Get subscription route with subscriptionId set to this
            // subscription's Id, inside its own space.
            return new SubscriptionResource
                   {
                       Id = source.Id,
                       EventNotificationSubscription = source.EventNotificationSubscription.ToEventNotificationSubscriptionResource(),
                       IsDisabled = source.IsDisabled,
                       Name = source.Name,
                       SpaceId = source.SpaceId,
                       Type = source.Type.ToSubscriptionTypeResource(),

                       LastModifiedBy = metadata.LastModifiedBy,
                       LastModifiedOn = metadata.LastModifiedOn,
                       Links = LinkCollection.Self(Routes.Route.Api
                                                         .ForSpace(source.SpaceId)
                                                         .Subscriptions
                                                         .Get
                                                         .Resolve(new { subscriptionId = source.Id }))
                   };
        }

        /// <summary>
        /// Only the Event type has a mapping; any other value throws ArgumentOutOfRangeException,
        /// which also makes ToSubscriptionResource throw for such a subscription.
        /// </summary>
        public static SubscriptionType ToSubscriptionTypeResource(this Model.Subscriptions.SubscriptionType source)
        {
            switch (source)
            {
                case Model.Subscriptions.SubscriptionType.Event:
                    return SubscriptionType.Event;
                default:
                    throw new ArgumentOutOfRangeException(nameof(source));
            }
        }
    }
}
