/*
 * Converts an event notification subscription into its API resource. It maps the nested filter
 * with the filter mapper, translates the email priority between the model and resource enums, and
 * wraps the webhook header value only when it holds one. The email and webhook processing markers,
 * teams, timeout and URI are copied directly.
 */
using System;
using Octopus.Core.Mapping.Mappings.EventNotificationSubscriptionFilterMappings;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using EmailPriority = Octopus.Core.Resources.EmailPriority;

namespace Octopus.Core.Mapping.Mappings.EventNotificationSubscriptionMappings;

public static class EventNotificationSubscriptionExtensionMethods
{
    public static EventNotificationSubscriptionResource ToEventNotificationSubscriptionResource(this EventNotificationSubscription source)
    {
        return new EventNotificationSubscriptionResource
        {
            EmailDigestLastProcessed = source.EmailDigestLastProcessed,
            EmailDigestLastProcessedEventAutoId = source.EmailDigestLastProcessedEventAutoId,
            EmailFrequencyPeriod = source.EmailFrequencyPeriod,
            EmailPriority = ToEmailPriority(source.EmailPriority),
            EmailShowDatesInTimeZoneId = source.EmailShowDatesInTimeZoneId,
            EmailTeams = source.EmailTeams.ToReferenceCollection(),
            Filter = source.Filter.ToEventNotificationSubscriptionFilterResource(),
            WebhookHeaderKey = source.WebhookHeaderKey,
            WebhookHeaderValue = source.WebhookHeaderValue?.HasValue ?? false
                ? new CalvaDor.MessageContracts.PropertyValueResource(
                    source.WebhookHeaderValue.Value,
                    source.WebhookHeaderValue.IsSensitive)
                : null,
            WebhookLastProcessed = source.WebhookLastProcessed,
            WebhookLastProcessedEventAutoId = source.WebhookLastProcessedEventAutoId,
            WebhookTeams = source.WebhookTeams.ToReferenceCollection(),
            WebhookTimeout = source.WebhookTimeout,
            WebhookURI = source.WebhookURI
        };
    }

    /// <summary>
    /// Only High, Normal and Low are translated. Any other value, such as an undefined number cast
    /// to the enum, throws ArgumentOutOfRangeException, so one bad subscription fails the whole
    /// mapping.
    /// </summary>
    static EmailPriority ToEmailPriority(Model.Subscriptions.EmailPriority source)
    {
        return source switch
        {
            Model.Subscriptions.EmailPriority.High => EmailPriority.High,
            Model.Subscriptions.EmailPriority.Normal => EmailPriority.Normal,
            Model.Subscriptions.EmailPriority.Low => EmailPriority.Low,
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
    }
}
