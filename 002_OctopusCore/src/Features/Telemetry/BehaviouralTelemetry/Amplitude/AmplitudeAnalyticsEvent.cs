/*
 * Turns behavioural analytics events into the JSON objects for Amplitude, with each property
 * mapped to a snake_case field by its JsonProperty attribute. There are two static factories.
 * CreateFromSystemEvent always uses the system user id. CreateFromUserEvent gets its id from
 * GetUserId, which passes system and guest ids through unchanged, hashes the id of a user found in
 * the store, and falls back to "unknown" for a missing user. Both factories set SessionId to -1
 * and AppVersion to the application version string. Their object initializers run after the
 * constructor, so they replace its empty dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude
{
    public class AmplitudeAnalyticsEvent
    {
        /// <summary>
        /// Reported as user_id when a user event names a user that the store no longer holds.
        /// </summary>
        const string UnknownUserId = "unknown";

        /// <summary>
        /// Leaves every property at its default, so both dictionaries and the strings stay null.
        /// </summary>
        public AmplitudeAnalyticsEvent()
        {
        }

        public AmplitudeAnalyticsEvent(string eventName, DateTimeOffset time, string userId)
        {
            EventName = eventName;
            UserId = userId;
            // Stored as Unix epoch milliseconds, so 1970-01-01T00:00:01Z becomes 1000.
            Time = time.ToUnixTimeMilliseconds();
            // Both dictionaries start empty, so an event built with this constructor alone never
            // serialises null property maps.
            UserProperties = new Dictionary<string, object>();
            EventProperties = new Dictionary<string, object>();
        }

        [JsonProperty("event_type")]
        public string EventName { get; private set; }

        [JsonProperty("user_id")]
        public string UserId { get; private set; }

        /// <summary>
        /// Both factories set this to -1 rather than leaving the int default of 0.
        /// </summary>
        [JsonProperty("session_id")]
        public int SessionId { get; private set; }

        [JsonProperty("time")]
        public long Time { get; private set; }

        [JsonProperty("user_properties")]
        public IDictionary<string, object> UserProperties { get; private set; }

        [JsonProperty("event_properties")]
        public IDictionary<string, object> EventProperties { get; private set; }
        
        [JsonProperty("app_version")]
        public string AppVersion { get; private set; }

        /// <summary>
        /// Never consults the user store: the user id is always the system user's id, and
        /// properties come from the event itself.
        /// </summary>
        public static AmplitudeAnalyticsEvent CreateFromSystemEvent(SystemBehaviouralAnalyticsEvent e, IInstanceScopedStringAnonymizer stringAnonymizer)
        {
            return new AmplitudeAnalyticsEvent(e.EventName,
                                               e.Time,
                                               User.SystemUserId.Value)
                   {
                       SessionId = -1,
                       EventProperties = e.GetEventProperties(stringAnonymizer),
                       UserProperties = e.GetUserProperties(),
                       AppVersion = OctopusApplication.VersionString
                   };
        }

        public static async Task<AmplitudeAnalyticsEvent> CreateFromUserEvent(BehaviouralAnalyticsEvent e, IDocumentStore<User, UserId> userStore, IEndUserIdGenerator endUserIdGenerator, IInstanceScopedStringAnonymizer stringAnonymizer, CancellationToken cancellationToken)
        {
            // The id is resolved first because it may need an awaited store lookup before the
            // object can be built.
            var userId = await GetUserId(e, userStore, endUserIdGenerator, cancellationToken);
            return new AmplitudeAnalyticsEvent(e.EventName,
                                               e.Time,
                                               userId)
                   {
                       SessionId = -1,
                       EventProperties = e.GetEventProperties(stringAnonymizer),
                       UserProperties = e.GetUserProperties(),
                       AppVersion = OctopusApplication.VersionString
                   };
        }

        static async Task<string> GetUserId(BehaviouralAnalyticsEvent e, IDocumentStore<User, UserId> userStore, IEndUserIdGenerator endUserIdGenerator, CancellationToken cancellationToken)
        {
            switch (e)
            {
                // This case is checked before the user-event case, so a system event passed to
                // CreateFromUserEvent still reports the system id.
                case SystemBehaviouralAnalyticsEvent _:
                    return User.SystemUserId.Value;
                case UserBehaviouralAnalyticsEvent userEvent:
                {
                    // System and guest ids are sent raw, with no store lookup and no hashing.
                    if (Equals(userEvent.UserId, User.SystemUserId) ||
                        Equals(userEvent.UserId, User.GuestUserId))
                    {
                        return userEvent.UserId.Value;
                    }

                    var user = await userStore.GetOrNullAsync(userEvent.UserId, cancellationToken);
                    // A deleted or unknown user gives the fixed "unknown" id rather than an
                    // exception.
                    if (user == null)
                    {
                        return UnknownUserId;
                    }
                    // A real user's id is never sent directly; the generator derives a hashed id
                    // from the loaded user.
                    return endUserIdGenerator.GenerateHashedId(user);
                }
                default:
                    // Any other event subtype fails loudly with NotImplementedException.
                    throw new NotImplementedException();
            }
        }
    }
}
