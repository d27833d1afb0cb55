/*
 * Models a notification subscription within a space, with a name that must be unique per space.
 * The email and webhook settings live in a JSON column record rather than in separate table
 * columns. ChangeEventNotificationSubscription checks every settings change before storing it, and
 * the public constructor routes its settings through that method.
 * AreEmailSubscriptionsDueToBeProcessed decides whether the email digest should run now. The EF
 * configuration stores Json through an injected converter and comparer and keeps DataVersion as a
 * row version that is not a concurrency token.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Model.Subscriptions
{
    [UniqueConstraint(
        "SubscriptionNameUniquePerSpace",
        "A subscription with this name already exists. Please choose a different name.",
        new[] { nameof(Name), nameof(SpaceId) }
    ),
    DisplayName("Subscription")]
    public class Subscription : IDocument, ICanChangeSpace, ICanBeFullTableCached
    {
        // Sets Type to Event and starts with an empty settings record. No validation happens here,
        // so the public constructor applies validated settings afterward.
        [JsonConstructor]
        protected Subscription(SpaceId spaceId, string id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            Type = SubscriptionType.Event;
            Json = new JsonColumn();
        }

        // Any settings that fail validation throw DomainException, so the object is never
        // returned.
        public Subscription(SpaceId spaceId, SubscriptionId id, string name, EventNotificationSubscription eventNotificationSubscription) : this(spaceId, id.Value, name)
        {
            ChangeEventNotificationSubscription(eventNotificationSubscription);
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public SubscriptionType Type { get; private set; }

        public bool IsDisabled { get; private set; }
        public SpaceId SpaceId { get; private set; }

        [NotMapped]
        public EventNotificationSubscription EventNotificationSubscription
        {
            get => Json.EventNotificationSubscription;
            private set => Json = Json with { EventNotificationSubscription = value };
        }

        public bool IsWebhookConfigured => !string.IsNullOrWhiteSpace(EventNotificationSubscription.WebhookURI);

        [ExcludeFromAuditDiff]
        public byte[]? DataVersion { get; private set; }
        protected JsonColumn Json { get; set; }

        // Trims surrounding whitespace, so " Ops " is stored as "Ops". The constructor stores its
        // name as given, without trimming.
        public void ChangeName(string name)
        {
            Name = name.Trim();
        }

        public void ChangeIsDisabled(bool isDisabled)
        {
            IsDisabled = isDisabled;
        }

        public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;

        // If no webhook URI is given, at least one email team is required. If a webhook URI is
        // given, it must be absolute and its timeout must be more than zero and at most 60
        // seconds. So 60 seconds is accepted and 0 seconds is rejected. When a webhook is set,
        // email teams are not checked.
        public void ChangeEventNotificationSubscription(EventNotificationSubscription eventNotificationSubscription)
        {
            if (string.IsNullOrWhiteSpace(eventNotificationSubscription.WebhookURI))
            {
                if (!eventNotificationSubscription.EmailTeams.Any())
                {
                    throw new DomainException("Please specify at least one of the notification options: email and/or webhook to send notifications to.");
                }
            }
            else
            {
                if (!Uri.TryCreate(eventNotificationSubscription.WebhookURI, UriKind.Absolute, out _))
                {
                    throw new DomainException("Webhook URI must be a valid Uri");
                }

                if (eventNotificationSubscription.WebhookTimeout > TimeSpan.FromSeconds(60) || eventNotificationSubscription.WebhookTimeout <= TimeSpan.Zero)
                {
                    throw new DomainException("The web hook timeout must be between 0 and 60 seconds.");
                }
            }

            EventNotificationSubscription = eventNotificationSubscription;
        }

        // Not due when the subscription has no email teams.
        public bool AreEmailSubscriptionsDueToBeProcessed(DateTimeOffset processingDate)
        {
            if (!EventNotificationSubscription.EmailTeams.Any())
            {
                return false;
            }

            // If there is no last processed date, then we know that the engine has never seen this subscription before and should run it immediately.
            var emailDigestLastProcessed = EventNotificationSubscription.EmailDigestLastProcessed ?? DateTimeOffset.MinValue;
            var timeSinceLastEmailDigestRun = processingDate.Subtract(emailDigestLastProcessed);
            // Uses a strict greater-than comparison. With a 60-minute period and a last run at
            // 10:00, a check at 11:00 gives 60 > 60, which is false, while 11:01 gives 61 > 60,
            // which is true. With no previous run, the gap from DateTimeOffset.MinValue is huge,
            // so the digest is due.
            return timeSinceLastEmailDigestRun.TotalMinutes > EventNotificationSubscription.EmailFrequencyPeriod.TotalMinutes;
        }

        // The record stored as the subscription's JSON column. Its parameterless constructor
        // starts it with empty notification settings.
        public record JsonColumn : IDeepCloneable<JsonColumn>
        {
            public JsonColumn()
            {
                EventNotificationSubscription = new EventNotificationSubscription();
            }

            public EventNotificationSubscription EventNotificationSubscription { get; set; }

            /// <summary>
            /// Clones the inner settings too, so the copy does not share the
            /// EventNotificationSubscription object.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn { EventNotificationSubscription = EventNotificationSubscription.DeepClone() };
            }
        }
    }

    /// <summary>
    /// Configures how EF Core stores Subscription. It takes the JSON converter and comparer through
    /// its constructor.
    /// </summary>
    public class SubscriptionEntityTypeConfiguration : IEntityTypeConfiguration<Subscription>
    {
        private readonly JsonValueConverter<Subscription.JsonColumn> converter;
        private readonly JsonValueComparer<Subscription.JsonColumn> jsonValueComparer;

        public SubscriptionEntityTypeConfiguration(JsonValueConverter<Subscription.JsonColumn> converter, JsonValueComparer<Subscription.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Subscription> builder)
        {
            builder.Property(s => s.Type)
                .HasMaxLength(50);

            // Stored as a database row version, but not used as a concurrency token, so updates do
            // not fail on a version mismatch.
            builder.Property(s => s.DataVersion)
                .IsRowVersion().IsConcurrencyToken(false);

            // Mapped by name because Json is protected. The comparer lets EF detect changes to the
            // JSON value.
            builder.Property("Json").HasConversion(converter, jsonValueComparer);
        }
    }
}
