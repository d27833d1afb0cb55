/*
 * Handles the create-subscription command by reserving an id from the subscription store,
 * converting the incoming event-notification resource into the stored model, building the
 * subscription with that id and its disabled flag, saving it, and returning it as a resource. The
 * static helpers are pure conversions called only from Handle. They copy every list field into a
 * new list and translate the email priority value by value, so a bad value fails before anything
 * is stored.
 */
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Subscriptions;
using Octopus.Variables;
using EmailPriority = Octopus.Core.Model.Subscriptions.EmailPriority;

namespace Octopus.Core.Features.Subscriptions
{
    public class CreateSubscriptionCommandHandler : IHandleCommand<CreateSubscriptionCommand, CreateSubscriptionResponse>
    {
        readonly IDocumentStore<Subscription, string> subscriptionDocumentStore;
        public CreateSubscriptionCommandHandler(IDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            this.subscriptionDocumentStore = subscriptionDocumentStore;
        }

        public async Task<CreateSubscriptionResponse> Handle(CreateSubscriptionCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated before any mapping runs, so if mapping throws, Add is never
            // reached and no subscription is stored.
            var subIdNumber = await subscriptionDocumentStore.AllocateId(cancellationToken);
            var eventNotificationSubscription = MapEventNotificationSubscription(command.EventNotificationSubscription);
            // ToSubscriptionId converts the allocated value into the identifier type the
            // Subscription constructor takes.
            var subscription = new Subscription(command.SpaceId, subIdNumber.ToSubscriptionId(), command.Name, eventNotificationSubscription);
            // The constructor takes no disabled argument, so the flag from the command is applied
            // afterwards, before the document is added.
            subscription.ChangeIsDisabled(command.IsDisabled);

            await subscriptionDocumentStore.Add(subscription, cancellationToken);

            // The response is built from the same in-memory object that was just added, not
            // re-read from the store.
            return new CreateSubscriptionResponse(subscription.ToSubscriptionResource());
        }

        static EventNotificationSubscription MapEventNotificationSubscription(EventNotificationSubscriptionResource source)
        {
            // Lists are copied with ToList, so later changes to the resource's collections do not
            // reach the model. A null WebhookHeaderValue stays null instead of being converted.
            var target = new EventNotificationSubscription
            {
                EmailDigestLastProcessed = source.EmailDigestLastProcessed,
                EmailDigestLastProcessedEventAutoId = source.EmailDigestLastProcessedEventAutoId,
                EmailFrequencyPeriod = source.EmailFrequencyPeriod,
                EmailPriority = Map(source.EmailPriority),
                EmailShowDatesInTimeZoneId = source.EmailShowDatesInTimeZoneId,
                EmailTeams = source.EmailTeams.ToList(),
                Filter = MapNotificationSubscriptionFilter(source.Filter),
                WebhookHeaderKey = source.WebhookHeaderKey,
                WebhookHeaderValue = source.WebhookHeaderValue?.ToModel(),
                WebhookLastProcessed = source.WebhookLastProcessed,
                WebhookLastProcessedEventAutoId = source.WebhookLastProcessedEventAutoId,
                WebhookTeams = source.WebhookTeams.ToList(),
                WebhookURI = source.WebhookURI,
            };

            // WebhookTimeout is assigned only when the resource carries one, so otherwise the
            // model keeps its own initial value.
            if (source.WebhookTimeout.HasValue)
                target.WebhookTimeout = source.WebhookTimeout.Value;

            return target;
        }

        /// <summary>
        /// Each of the three resource priorities maps to the model value of the same name. Any
        /// other value, such as an integer cast to the enum, throws ArgumentOutOfRangeException and
        /// aborts the create before Add.
        /// </summary>
        static EmailPriority Map(Core.Resources.EmailPriority source)
        {
            return source switch
            {
                Core.Resources.EmailPriority.High => EmailPriority.High,
                Core.Resources.EmailPriority.Normal => EmailPriority.Normal,
                Core.Resources.EmailPriority.Low => EmailPriority.Low,
                _ => throw new ArgumentOutOfRangeException(nameof(source))
            };
        }

        /// <summary>
        /// All ten filter lists are copied into new lists. The source filter is read directly, so
        /// it must not be null.
        /// </summary>
        static EventNotificationSubscriptionFilter MapNotificationSubscriptionFilter(EventNotificationSubscriptionFilterResource source)
        {
            return new EventNotificationSubscriptionFilter
            {
                DocumentTypes = source.DocumentTypes.ToList(),
                Environments = source.Environments.ToList(),
                EventAgents = source.EventAgents.ToList(),
                EventCategories = source.EventCategories.ToList(),
                EventGroups = source.EventGroups.ToList(),
                ProjectGroups = source.ProjectGroups.ToList(),
                Projects = source.Projects.ToList(),
                Tags = source.Tags.ToList(),
                Tenants = source.Tenants.ToList(),
                Users = source.Users.ToList()
            };
        }
    }
}
