/*
 * Finds API keys near or past expiry, advances each key's warning stage, and records one expiry
 * event for each key whose stage changed. RaiseExpiryEvents reads the clock once and uses that
 * instant for both the query window and every stage update, so all keys are judged against one
 * moment. For each advanced key it loads the owning user, builds the event through
 * ApiKeyExpiryEventFactory, stores it, and then saves the key with its new stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;
using ApiKey = Octopus.Core.Model.Users.ApiKey;
using User = Octopus.Core.Model.Users.User;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning
{
    public class ApiKeyExpiryEventRaiser
    {
        readonly IClock clock;
        readonly IRawEventStore eventStore;
        readonly IDocumentStore<ApiKey, string> apiKeyDocumentStore;
        readonly IDocumentStore<User, MessageContracts.Features.Users.UserId> userDocumentStore;
        readonly IOctopusQueryExecutor octopusQueryExecutor;
        readonly ILogger logger;

        public ApiKeyExpiryEventRaiser(
            IClock clock,
            IRawEventStore eventStore,
            IDocumentStore<ApiKey, string> apiKeyDocumentStore,
            IDocumentStore<User, MessageContracts.Features.Users.UserId> userDocumentStore,
            IOctopusQueryExecutor octopusQueryExecutor,
            ILogger logger)
        {
            this.eventStore = eventStore;
            this.clock = clock;
            this.apiKeyDocumentStore = apiKeyDocumentStore;
            this.octopusQueryExecutor = octopusQueryExecutor;
            this.logger = logger;
            this.userDocumentStore = userDocumentStore;
        }

        // this should only be called underneath of an aggregate lock
        public async Task RaiseExpiryEvents(CancellationToken cancellationToken)
        {
            // A single timestamp keeps the query threshold and each key's stage update consistent
            // within one run.
            var utcNow = clock.GetUtcTime();

            var applicableApiKeys = await GetApiKeysToRaiseEventsFor(utcNow, cancellationToken);

            foreach (var apiKey in applicableApiKeys)
            {
                // TryUpdateExpirationWarning changes the key's stage in memory; when it returns
                // false the key gets no event and is not saved.
                var updated = apiKey.TryUpdateExpirationWarning(utcNow);
                if (!updated)
                    continue;

                var user = await userDocumentStore.GetAsync(apiKey.UserId, cancellationToken);
                var @event = ApiKeyExpiryEventFactory.Create(apiKey, user);
                // The event is stored first and the key's new stage is saved after it, so the
                // saved stage only moves forward once its event exists.
                await eventStore.StoreAsync(octopusQueryExecutor, @event, cancellationToken);
                await apiKeyDocumentStore.Update(apiKey, cancellationToken);
                logger.Information("API Key had event of type {WarningEvent} raised", @event.Category);
            }
        }

        async Task<IReadOnlyCollection<ApiKey>> GetApiKeysToRaiseEventsFor(DateTimeOffset utcNow, CancellationToken cancellationToken)
        {
            // Keys expiring within FirstWarningDays of now, or already past expiry, are
            // candidates; if FirstWarningDays were 14, a key expiring in 10 days qualifies and one
            // expiring in 20 days does not.
            var thresholdForFirstWarning = utcNow.AddDays(ApiKey.FirstWarningDays);

            // Keys already marked Expired are left out by the query, so they are not loaded on
            // each run.
            return await apiKeyDocumentStore.Query()
                .Where(c => c.ExpirationWarning != Octopus.Core.Model.ExpirationWarning.Expired)
                .Where(k => k.Expires <= thresholdForFirstWarning)
                .ToListAsync(cancellationToken);
        }
    }
}
