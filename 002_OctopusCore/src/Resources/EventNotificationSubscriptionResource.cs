using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// A subscription's notification settings as the API carries them: the event filter, the teams
/// sent an email digest every EmailFrequencyPeriod, the webhook, and how far each has got.
/// </summary>
public class EventNotificationSubscriptionResource
{
    public EventNotificationSubscriptionFilterResource Filter { get; set; } = new();

    public ReferenceCollection EmailTeams { get; set; } = new();
    public TimeSpan EmailFrequencyPeriod { get; set; }
    public EmailPriority EmailPriority { get; set; }
    public string? EmailShowDatesInTimeZoneId { get; set; }
    public DateTimeOffset? EmailDigestLastProcessed { get; set; }
    public long? EmailDigestLastProcessedEventAutoId { get; set; }

    public ReferenceCollection WebhookTeams { get; set; } = new();
    public string? WebhookURI { get; set; }
    public string? WebhookHeaderKey { get; set; }
    public PropertyValueResource? WebhookHeaderValue { get; set; }

    /// <summary>
    /// Null leaves the stored timeout as it is.
    /// </summary>
    public TimeSpan? WebhookTimeout { get; set; }
    public DateTimeOffset? WebhookLastProcessed { get; set; }
    public long? WebhookLastProcessedEventAutoId { get; set; }
}
