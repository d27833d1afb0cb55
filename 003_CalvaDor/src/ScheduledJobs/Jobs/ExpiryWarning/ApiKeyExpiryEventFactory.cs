/*
 * Turns an API key whose warning stage is already set into an event builder. The stage picks the
 * event category, and the key's expiry time, shown in the server's local time zone, goes into a
 * message saying the key expired or will expire. The event has no space, references the key and
 * its owning user by id, and is tied to the key as its model.
 */
using System;
using Octopus.Core.Model.Events;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using ApiKey = Octopus.Core.Model.Users.ApiKey;
using ExpirationWarning = Octopus.Core.Model.ExpirationWarning;
using User = Octopus.Core.Model.Users.User;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning
{
    /// <summary>
    /// Factory for creating <see cref="ApiKey"/> expiry warning events.
    /// </summary>
    public static class ApiKeyExpiryEventFactory
    {
        public static EventBuilder<ApiKey> Create(ApiKey apiKey, User user)
        {
            // Throws InvalidOperationException unless the key is at one of the three handled
            // stages, so callers must advance the stage before calling.
            var category = GetEventCategoryFromApiKey(apiKey.ExpirationWarning);
            // Expires is nullable; a key with no expiry gives a null string, which interpolates as
            // empty text.
            var expires = apiKey.Expires?.ToLocalTime().ToString("dddd, dd MMMM yyyy HH:mm zzz");
            var verbiage = category == EventCategory.ApiKeyExpired ? $" expired on {expires}" : $" will expire on {expires}";

            return Event.Build(category, null)
                .Append($"API key {apiKey} for {user.Username} {verbiage}").AppendReference(string.Empty, apiKey.Id).AppendReference(string.Empty, apiKey.UserId)
                .ForModel(apiKey);
        }

        /// <summary>
        /// Maps each of the three warning stages to its API key event category; any other value
        /// throws.
        /// </summary>
        static EventCategory GetEventCategoryFromApiKey(ExpirationWarning expirationWarning)
        {
            return expirationWarning switch
            {
                ExpirationWarning.FirstWarning => EventCategory.ApiKeyExpiryFirstWarning,
                ExpirationWarning.SecondWarning => EventCategory.ApiKeyExpirySecondWarning,
                ExpirationWarning.Expired => EventCategory.ApiKeyExpired,
                _ => throw new InvalidOperationException($"Cannot create event for {expirationWarning}")
            };
        }
    }
}
