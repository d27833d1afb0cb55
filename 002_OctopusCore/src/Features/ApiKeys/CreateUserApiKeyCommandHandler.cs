/*
 * Creates an API key for a user and returns it with its clear-text value. Handle first settles the
 * expiry from the clock, the requested date, the configured default and maximum days, and the
 * expiry of the credential the caller signed in with. It then loads the user, rejects user
 * accounts when user API keys are disabled, generates and stores the key, and writes a readable
 * event naming the key, its owner and its expiry. A DomainException from the expiry or account
 * checks stops the handler before anything is stored.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Features.ApiKeys.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.ApiKeys
{
    class CreateUserApiKeyCommandHandler : IHandleCommand<CreateUserApiKeyCommand, ApiKeyCreatedResource>
    {
        readonly IEventStore eventStore;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IDocumentStore<ApiKey, string> apiKeyStore;
        readonly IDocumentStore<Octopus.Core.Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userStore;
        readonly IClock clock;
        /// <summary>
        /// Resolved only when the audit event is built, to get the space id.
        /// </summary>
        readonly Lazy<ISpacePartition> spacePartition;
        readonly IAuthenticationConfigurationStore authenticationConfigurationStore;

        public CreateUserApiKeyCommandHandler(
            IEventStore eventStore, 
            IOctopusPrincipalInternal octopusPrincipal, 
            IDocumentStore<ApiKey, string> apiKeyStore,
            IDocumentStore<Octopus.Core.Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userStore,
            IClock clock,
            Lazy<ISpacePartition> spacePartition,
            IAuthenticationConfigurationStore authenticationConfigurationStore)
        {
            this.eventStore = eventStore;
            this.octopusPrincipal = octopusPrincipal;
            this.apiKeyStore = apiKeyStore;
            this.userStore = userStore;
            this.clock = clock;
            this.spacePartition = spacePartition;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
        }

        public async Task<ApiKeyCreatedResource> Handle(CreateUserApiKeyCommand command, CancellationToken cancellationToken)
        {
            // The expiry is settled before the user is loaded, so an invalid date fails before any
            // store read.
            var expiry = DetermineExpiry(clock.GetUtcTime(), command.Expires, authenticationConfigurationStore.GetApiKeyDefaultExpiryDays(), authenticationConfigurationStore.GetApiKeyMaxExpiryDays(), octopusPrincipal);
            var user = await userStore.GetAsync(command.UserId, cancellationToken);
            ValidateApiKeyCanBeCreatedForUser(user);
            // A null purpose becomes an empty string; GenerateFor hands back the clear-text key
            // only through its out parameter.
            var apiKey = ApiKey.GenerateFor(user.Id, command.Purpose ?? string.Empty, expiry, out var clearTextKey);

            await apiKeyStore.WithoutAuditing().Add(apiKey, cancellationToken);
            // The key is saved before the event is written, so a save that throws leaves no event
            // behind.
            await AddEntryToEventStore(apiKey, user, cancellationToken);

            var createdResource = apiKey.ToApiKeyCreatedResource();
            // The clear-text key is set on the response here because only the local from
            // GenerateFor holds it.
            createdResource.ApiKey = clearTextKey;

            return createdResource;
        }

        async Task AddEntryToEventStore(ApiKey apiKey, Octopus.Core.Model.Users.User user, CancellationToken cancellationToken)
        {
            // The date uses the dd MMM yyyy pattern: day, abbreviated month and four-digit year.
            var apiKeyExpiryText = apiKey.Expires is null
                ? "no expiry date"
                : $"an expiry date of {apiKey.Expires:dd MMM yyyy}";

            var eventBuilder = Event.Build(EventCategory.Modified, spacePartition.Value.GetSpaceId<Event>());
            eventBuilder.Append("API key ").AppendReference(apiKey.ToString(), apiKey.Id);
            eventBuilder.Append(" for ").AppendReference(user.Username, user.Id);
            eventBuilder.Append(" was generated with " + apiKeyExpiryText + ".");
            await eventStore.StoreAsync(eventBuilder, cancellationToken);
        }

        /// <summary>
        /// Pure calculation over its arguments, so it can be called without a handler instance. The
        /// ceiling maxExpiry is the earlier of now plus the maximum days and the signed-in
        /// credential's expiry. Example with maximum 365, default 90 and no expiring credential: a
        /// null request yields now plus 365 days. A request of MinValue yields now plus 90 days.
        /// Now plus 365 days and 12 hours passes because of the extra day, and now plus 367 days
        /// throws.
        /// </summary>
        public static DateTimeOffset DetermineExpiry(DateTimeOffset utcNow, DateTimeOffset? requestedExpiry, int apiKeyDefaultExpiryDays, int apiKeyMaxExpiryDays, IOctopusPrincipalInternal octopusPrincipal)
        {
            bool issuerHasExpiry = IsAuthenticatedWithExpiringApiKey(octopusPrincipal, out var issuerExpiry);
            var expiryLimit = utcNow.AddDays(apiKeyMaxExpiryDays);

            var maxExpiry = issuerHasExpiry && issuerExpiry < expiryLimit ? issuerExpiry : expiryLimit;
            var expiry = requestedExpiry ?? maxExpiry;

            // The default-days branch runs only when the requested value is
            // DateTimeOffset.MinValue; a null request has already taken maxExpiry on the line
            // above.
            if (expiry == DateTimeOffset.MinValue)
            {
                // The user did not supply an expiry date - default to (now + default expiry days)
                expiry = utcNow.AddDays(apiKeyDefaultExpiryDays);

                // If the issuer has an expiry, don't go past it.
                if (issuerHasExpiry && issuerExpiry < expiry)
                {
                    expiry = issuerExpiry;
                }
            }

            // A specific expiry was set?  Make sure it isn't after the maximum allowed date.
            // If you create a key with less than a day expiry, the handler sees it as an issue.
            // Therefore we need to check for the key being not -before- 24hrs instead of the time.
            // The issuer will have a time, so this is still fine in that case.
            if (requestedExpiry.HasValue)
            {
                // The extra day is granted whenever any value was passed, MinValue included, and
                // it also widens a credential-capped ceiling. The later issuer check still rejects
                // explicit dates past the credential's own expiry.
                maxExpiry = maxExpiry.AddDays(1);
            }

            if (expiry > maxExpiry)
            {
                throw new DomainException($"Expiry date cannot exceed the maximum allowed period of {apiKeyMaxExpiryDays} days.");
            }

            // A date equal to now also fails.
            if (expiry <= utcNow)
            {
                throw new DomainException("Please set a date in the future.");
            }

            // A null requestedExpiry compares false here, so only explicit dates are tested
            // against the credential's expiry.
            if (issuerHasExpiry && requestedExpiry > issuerExpiry) {
                throw new DomainException("Expiry date cannot exceed the expiry of the key used.");
            }

            return expiry;
        }

        /// <summary>
        /// Reports an expiry only when the principal authenticated by API key or access token and
        /// SourceExpires is set. Every other case, including a null principal, returns false with
        /// MaxValue, so an issuerExpiry-is-earlier comparison never selects it.
        /// </summary>
        static bool IsAuthenticatedWithExpiringApiKey(IOctopusPrincipalInternal octopusPrincipal, out DateTimeOffset issuerExpiry)
        {
            if (octopusPrincipal is not null)
            {
                switch (((IIdentity)octopusPrincipal).AuthenticationType)
                {
                    case "ApiKey" when octopusPrincipal.SourceExpires is { } expires:
                        issuerExpiry = expires;
                        return true;
                    case "AccessToken" when octopusPrincipal.SourceExpires is { } expires:
                        issuerExpiry = expires;
                        return true;
                }
            }

            issuerExpiry = DateTimeOffset.MaxValue;
            return false;
        }

        /// <summary>
        /// Service accounts pass regardless of the setting; user accounts pass only while user API
        /// keys are enabled.
        /// </summary>
        void ValidateApiKeyCanBeCreatedForUser(Octopus.Data.Model.User.IUser user)
        {
            if (!this.authenticationConfigurationStore.GetUserApiKeysEnabled() && !user.IsService)
            {
                throw new DomainException(
                    "API key creation for user accounts has been disabled. API keys can be created for service accounts.");
            }
        }
    }
}
