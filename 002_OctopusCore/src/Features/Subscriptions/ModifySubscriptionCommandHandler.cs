/*
 * Applies a ModifySubscriptionCommand to a stored subscription. The handler loads the subscription
 * by id and merges the incoming event notification settings into the existing nested object. It
 * then sets the name, space and disabled flag, writes the document back, and returns it mapped to
 * a resource. The merge resets email digest and webhook progress markers when the relevant
 * settings change and applies sensitive header values according to their inbound action.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;
using EventNotificationSubscription = Octopus.Core.Model.Subscriptions.EventNotificationSubscription;
using EmailPriority = Octopus.Core.Resources.EmailPriority;

namespace Octopus.Core.Features.Subscriptions
{
    public class ModifySubscriptionCommandHandler : IHandleCommand<ModifySubscriptionCommand, ModifySubscriptionResponse>
    {
        readonly IDocumentStore<Subscription, string> subscriptionDocumentStore;

        public ModifySubscriptionCommandHandler(IDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            this.subscriptionDocumentStore = subscriptionDocumentStore;
        }

        public async Task<ModifySubscriptionResponse> Handle(ModifySubscriptionCommand command, CancellationToken cancellationToken)
        {
            var subscription = await subscriptionDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            
            // The merge runs before ChangeIsDisabled so that subscription.IsDisabled is still the
            // stored value it compares against; it edits the existing nested object in place and
            // returns that same object.
            var eventNotificationSubscription = MapEventNotificationSubscription(command.EventNotificationSubscription, command.IsDisabled, subscription.EventNotificationSubscription, subscription.IsDisabled);
            subscription.ChangeEventNotificationSubscription(eventNotificationSubscription);
            // A null or empty name is stored as an empty string.
            subscription.ChangeName(!string.IsNullOrEmpty(command.Name) ? command.Name : string.Empty);
            subscription.ChangeSpaceId(command.SpaceId);
            subscription.ChangeIsDisabled(command.IsDisabled);

            // Nothing is persisted until this single update, after every change has been applied
            // in memory.
            await subscriptionDocumentStore.Update(subscription, cancellationToken);

            return new ModifySubscriptionResponse(subscription.ToSubscriptionResource());
        }

        static EventNotificationSubscription MapEventNotificationSubscription(EventNotificationSubscriptionResource source, bool sourceIsDisabled, EventNotificationSubscription target, bool targetIsDisabled)
        {
            // For example, a stored period that differs from the incoming one, or a subscription
            // moving from enabled to disabled, clears both email digest markers.
            var targetEmailFrequencyPeriodChanged = !target.EmailFrequencyPeriod.Equals(source.EmailFrequencyPeriod);

            //If the email frequency period changes or the subscription is disabled/enabled then reset the EmailDigestLastProcessed and EmailDigestLastProcessedEventAutoId
            if (targetEmailFrequencyPeriodChanged || targetIsDisabled != sourceIsDisabled)
            {
                // The period is copied only here; in the other branch the stored and incoming
                // periods are already equal.
                target.EmailFrequencyPeriod = source.EmailFrequencyPeriod;
                target.EmailDigestLastProcessed = null;
                target.EmailDigestLastProcessedEventAutoId = null;
            }
            else
            {
                // When nothing changes, the markers come from the incoming resource, so whatever
                // the client sends back, null included, replaces the stored values.
                target.EmailDigestLastProcessed = source.EmailDigestLastProcessed;
                target.EmailDigestLastProcessedEventAutoId = source.EmailDigestLastProcessedEventAutoId;
            }

            //If the subscription is disabled/enabled then reset the WebhookLastProcessed and WebhookLastProcessedEventAutoId
            if (targetIsDisabled != sourceIsDisabled)
            {
                target.WebhookLastProcessed = null;
                target.WebhookLastProcessedEventAutoId = null;
            }
            else
            {
                // Webhook markers are reset only by a change in the disabled flag; a new email
                // frequency does not touch them.
                target.WebhookLastProcessed = source.WebhookLastProcessed;
                target.WebhookLastProcessedEventAutoId = source.WebhookLastProcessedEventAutoId;
            }

            // Map throws for an unknown priority after the markers above have already changed, but
            // only in memory, because Update has not run yet.
            target.EmailPriority = Map(source.EmailPriority);
            target.EmailShowDatesInTimeZoneId = source.EmailShowDatesInTimeZoneId;
            // Team lists are updated through the existing collections rather than by assigning new
            // ones.
            target.EmailTeams.ReplaceAll(source.EmailTeams);
            target.WebhookHeaderKey = source.WebhookHeaderKey;
            if (source.WebhookHeaderValue != null)
            {
                // A null header value keeps the stored one. A sensitive value is cleared by
                // ClearExistingValue or RemoveSensitiveValue, replaced by UpdateNewValue as a
                // PropertyValue flagged true, and left as stored for any other action. A plain
                // value is stored through the one-argument PropertyValue constructor.
                if (source.WebhookHeaderValue.IsSensitive)
                {
                    switch (source.WebhookHeaderValue.SensitiveValue.Action)
                    {
                        case CalvaDor.MessageContracts.SensitiveValue.InboundAction.ClearExistingValue:
                            target.WebhookHeaderValue = null;
                            break;

                        case CalvaDor.MessageContracts.SensitiveValue.InboundAction.UpdateNewValue:
                            target.WebhookHeaderValue = new PropertyValue(source.WebhookHeaderValue.SensitiveValue.NewValue, true);
                            break;

                        case CalvaDor.MessageContracts.SensitiveValue.InboundAction.RemoveSensitiveValue:
                            target.WebhookHeaderValue = null;
                            break;
                    }
                }
                else
                    target.WebhookHeaderValue = new PropertyValue(source.WebhookHeaderValue.Value);
            }

            target.WebhookTeams.ReplaceAll(source.WebhookTeams);
            // A null timeout keeps the stored one, whereas a null URI or header key is copied as
            // is.
            target.WebhookTimeout = source.WebhookTimeout ?? target.WebhookTimeout;
            target.WebhookURI = source.WebhookURI;

            MapEventNotificationSubscriptionFilter(source.Filter, target.Filter);

            return target;
        }

        /// <summary>
        /// Translates the resource email priority to the model enum by name; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static Model.Subscriptions.EmailPriority Map(EmailPriority source)
        {
            switch (source)
            {
                case EmailPriority.High:
                    return Model.Subscriptions.EmailPriority.High;
                case EmailPriority.Normal:
                    return Model.Subscriptions.EmailPriority.Normal;
                case EmailPriority.Low:
                    return Model.Subscriptions.EmailPriority.Low;
                default:
                    throw new ArgumentOutOfRangeException(nameof(source));
            }
        }

        /// <summary>
        /// Each of the ten filter collections receives its counterpart from the resource through
        /// ReplaceAll, on the stored filter object itself.
        /// </summary>
        static void MapEventNotificationSubscriptionFilter(EventNotificationSubscriptionFilterResource source, EventNotificationSubscriptionFilter target)
        {
            target.DocumentTypes.ReplaceAll(source.DocumentTypes);
            target.Environments.ReplaceAll(source.Environments);
            target.EventAgents.ReplaceAll(source.EventAgents);
            target.EventCategories.ReplaceAll(source.EventCategories);
            target.EventGroups.ReplaceAll(source.EventGroups);
            target.ProjectGroups.ReplaceAll(source.ProjectGroups);
            target.Projects.ReplaceAll(source.Projects);
            target.Tags.ReplaceAll(source.Tags);
            target.Tenants.ReplaceAll(source.Tenants);
            target.Users.ReplaceAll(source.Users);
        }
    }
}
