using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;
using Octopus.Variables;

namespace Octopus.Core.Model.Subscriptions
{
    /// <summary>
    /// Who is told about the events a subscription's filter matches: teams by an email digest sent
    /// every EmailFrequencyPeriod, and a webhook. Each channel remembers when it last ran and the
    /// last event it processed.
    /// </summary>
    public class EventNotificationSubscription : IDeepCloneable<EventNotificationSubscription>
    {
        public EventNotificationSubscriptionFilter Filter { get; set; } = new();

        public List<string> EmailTeams { get; set; } = new();
        public TimeSpan EmailFrequencyPeriod { get; set; }
        public EmailPriority EmailPriority { get; set; }
        public string? EmailShowDatesInTimeZoneId { get; set; }
        public DateTimeOffset? EmailDigestLastProcessed { get; set; }
        public long? EmailDigestLastProcessedEventAutoId { get; set; }

        public List<string> WebhookTeams { get; set; } = new();
        public string? WebhookURI { get; set; }
        public string? WebhookHeaderKey { get; set; }
        public PropertyValue? WebhookHeaderValue { get; set; }

        /// <summary>
        /// Ten seconds unless set, the value older subscriptions were given when the timeout came in.
        /// </summary>
        public TimeSpan WebhookTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public DateTimeOffset? WebhookLastProcessed { get; set; }
        public long? WebhookLastProcessedEventAutoId { get; set; }

        public EventNotificationSubscription DeepClone() => new()
        {
            Filter = Filter.DeepClone(),
            EmailTeams = EmailTeams.ToList(),
            EmailFrequencyPeriod = EmailFrequencyPeriod,
            EmailPriority = EmailPriority,
            EmailShowDatesInTimeZoneId = EmailShowDatesInTimeZoneId,
            EmailDigestLastProcessed = EmailDigestLastProcessed,
            EmailDigestLastProcessedEventAutoId = EmailDigestLastProcessedEventAutoId,
            WebhookTeams = WebhookTeams.ToList(),
            WebhookURI = WebhookURI,
            WebhookHeaderKey = WebhookHeaderKey,
            WebhookHeaderValue = WebhookHeaderValue?.Clone(),
            WebhookTimeout = WebhookTimeout,
            WebhookLastProcessed = WebhookLastProcessed,
            WebhookLastProcessedEventAutoId = WebhookLastProcessedEventAutoId
        };
    }
}
