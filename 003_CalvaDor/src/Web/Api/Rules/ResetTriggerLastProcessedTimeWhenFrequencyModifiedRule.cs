/*
 * Runs before a subscription resource is mapped onto the stored model and clears the
 * last-processed markers on the resource when the email frequency or the disabled flag changes, so
 * those values reach the model.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ResetTriggerLastProcessedTimeWhenFrequencyModifiedRule : PersistenceRule<Subscription, SubscriptionResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "The last processed time will be reset when the trigger is modified.";

        protected override void BeforeMap(Subscription model, SubscriptionResource resource, ISpecialRuleContext context)
        {
            // Email digest markers are cleared when the frequency period differs or the
            // subscription is enabled or disabled.
            if (!model.EventNotificationSubscription.EmailFrequencyPeriod.Equals(resource.EventNotificationSubscription.EmailFrequencyPeriod) ||
                model.IsDisabled != resource.IsDisabled)
            {
                resource.EventNotificationSubscription.EmailDigestLastProcessed = null;
                resource.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId = null;
            }

            // Webhook markers are cleared only when the disabled flag changes, not when the email
            // frequency changes.
            if (model.IsDisabled != resource.IsDisabled)
            {
                resource.EventNotificationSubscription.WebhookLastProcessed = null;
                resource.EventNotificationSubscription.WebhookLastProcessedEventAutoId = null;
            }
        }
    }
}
