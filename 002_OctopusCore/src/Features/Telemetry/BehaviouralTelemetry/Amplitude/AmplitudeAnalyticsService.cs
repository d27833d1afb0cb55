using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.Http;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude
{
    public class AmplitudeAnalyticsService : IAmplitudeAnalyticsService
    {
        /// <summary>
        /// Backend events are split into chunks of at most this size, each posted as its own
        /// request; for example, 45 events give batches of 20, 20 and 5.
        /// </summary>
        private const int MaxEventsPerBatch = 20;

        /// <summary>
        /// PostBackendEvents passes this to SendBatch as the X-Forwarded-For value, whereas
        /// frontend batches use the caller's address.
        /// </summary>
        private static readonly IPAddress NonLocationSpecificIpAddress = IPAddress.Parse("0.0.0.0");
        
        readonly IOctopusHttpClientFactory octopusHttpClientFactory;
        private readonly IReadOnlyDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore;
        readonly IBehaviouralTelemetryConfigurationStore behaviouralTelemetryConfigurationStore;
        private readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly IInstallationIdProvider installationIdProvider;
        readonly IInstanceScopedStringAnonymizer instanceScopedStringAnonymizer;
        readonly IEndUserIdGenerator endUserIdGenerator;
        readonly IDocumentStore<User, UserId> userDocumentStore;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IConfiguredFeatureToggleProvider configuredFeatureToggleProvider;
        readonly IMemoryCache memoryCache;
        readonly IClock clock;
        readonly IDebugBehaviouralTelemetryConfiguration debugConfiguration;
        
        /// <summary>
        /// Key for the cached feature settings values; the absolute expiry below means a changed
        /// features document is picked up within five minutes.
        /// </summary>
        private readonly string featuresConfigurationCacheKey = "featuresConfigurationCacheKey";
        private readonly TimeSpan cacheExpirationTime = TimeSpan.FromMinutes(5);
        
        public AmplitudeAnalyticsService(IOctopusHttpClientFactory octopusHttpClientFactory, 
            IReadOnlyDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore, 
            IBehaviouralTelemetryConfigurationStore behaviouralTelemetryConfigurationStore,
            ICachedLicenseChecker cachedLicenseChecker,
            IInstallationIdProvider installationIdProvider,
            IInstanceScopedStringAnonymizer instanceScopedStringAnonymizer,
            IEndUserIdGenerator endUserIdGenerator,
            IDocumentStore<User, UserId> userDocumentStore,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IConfiguredFeatureToggleProvider configuredFeatureToggleProvider,
            IMemoryCache memoryCache,
            IClock clock,
            IDebugBehaviouralTelemetryConfiguration debugConfiguration)
        {
            this.octopusHttpClientFactory = octopusHttpClientFactory;
            this.telemetryConfigurationDocumentStore = telemetryConfigurationDocumentStore;
            this.behaviouralTelemetryConfigurationStore = behaviouralTelemetryConfigurationStore;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.installationIdProvider = installationIdProvider;
            this.instanceScopedStringAnonymizer = instanceScopedStringAnonymizer;
            this.endUserIdGenerator = endUserIdGenerator;
            this.userDocumentStore = userDocumentStore;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.configuredFeatureToggleProvider = configuredFeatureToggleProvider;
            this.memoryCache = memoryCache;
            this.clock = clock;
            this.debugConfiguration = debugConfiguration;
        }

        /// <summary>
        /// Reads the "telemetry" document from the store on every call, so each SendBatch does a
        /// store read before deciding.
        /// </summary>
        private async Task<bool> IsTelemetryEnabled(CancellationToken cancellationToken)
        {
            var documentStoreTelemetry = await telemetryConfigurationDocumentStore.GetAsync("telemetry", cancellationToken);
            return documentStoreTelemetry.Enabled;
        }

        /// <summary>
        /// Resolved on each access, so every post uses whatever endpoint the store returns at that
        /// moment.
        /// </summary>
        string TelemetryServiceAddress => behaviouralTelemetryConfigurationStore.GetEndpoint();

        private bool IsDebugEnabled => debugConfiguration.IsDebugEnabled;
        
        /// <summary>
        /// Email domains must be set on the user events before conversion, because
        /// ConstructEventBatchFromBackendEvent builds the Amplitude events from them. Batches are
        /// sent one after another, and an exception from a failed post stops the remaining batches.
        /// </summary>
        public async Task PostBackendEvents(
            IReadOnlyCollection<BehaviouralAnalyticsEvent> analyticsEvents, 
            CancellationToken cancellationToken)
        {
            await AddUserEmailDomainForUserBehaviourEvent(analyticsEvents, cancellationToken);
            
            var eventBatches = await ConstructEventBatchFromBackendEvent(analyticsEvents, 
                cancellationToken);

            foreach (var eventBatch in eventBatches)
            {
                await SendBatch(eventBatch, cancellationToken, NonLocationSpecificIpAddress);
            }
        }

        /// <summary>
        /// Only user events are touched; the user is loaded once per event, with no merging of
        /// repeated user ids. A missing user, missing address or empty domain leaves the event
        /// unchanged.
        /// </summary>
        async Task AddUserEmailDomainForUserBehaviourEvent(IReadOnlyCollection<BehaviouralAnalyticsEvent> analyticsEvents, CancellationToken cancellationToken)
        {
            foreach (var e in analyticsEvents)
            {
                if (e is UserBehaviouralAnalyticsEvent userEvent)
                {
                    var user = await userDocumentStore.GetOrNullAsync(userEvent.UserId, cancellationToken);
                    var emailDomain = user?.EmailAddress?.GetDomainFromEmail();

                    if (!string.IsNullOrEmpty(emailDomain))
                    {
                        userEvent.SetUserProperty("User Email Domain", emailDomain);
                    }
                }
            }
        }

        /// <summary>
        /// The frontend batch is enriched in place, then sent with the forwarded address supplied
        /// by the caller.
        /// </summary>
        public async Task PostEventBatchForFrontend(
            AmplitudeEventBatchPayload eventBatch, 
            CancellationToken cancellationToken, 
            IPAddress forwardedForIpAddress)
        {
            await AddCommonUserProperties(eventBatch, cancellationToken);
            var userIds = eventBatch.GetBatchUserIds();
            
            // All users for the batch's ids are loaded in one call and mapped through
            // endUserIdGenerator before the batch is updated with them.
            var users = await userDocumentStore.TryGetManyAsync(userIds, cancellationToken);
            var usersWithInternalId = users.Select(u => AmplitudeUserInfo.FromUser(u, endUserIdGenerator)).ToList();
            
            eventBatch.UpdateWithAmplitudeUserInfo(usersWithInternalId);
            eventBatch.UpdateAppVersionForEvents(OctopusApplication.VersionString);
            await SendBatch(eventBatch, cancellationToken, forwardedForIpAddress);
        }

        /// <summary>
        /// Writes the same set of properties onto every event in the batch. The enabled toggle list
        /// is stored under two property names.
        /// </summary>
        async Task AddCommonUserProperties(AmplitudeEventBatchPayload eventBatch, CancellationToken cancellationToken)
        {
            var currentLicense = cachedLicenseChecker.CheckCurrentLicense();
            var serialNumberHash = currentLicense.GetSerialNumberHash();
            var hostEnvironment = currentLicense.EffectiveLicenseKey.Hosting;
            // Enum.GetName returns null for a numeric kind with no defined name, which is why
            // License Type is added conditionally below.
            var licenseType = Enum.GetName(typeof(LicenseKey.LicenseKind), currentLicense.EffectiveLicenseKey.Kind);
            var enabledFeatureToggles = await GetEnabledFeatureToggles(cancellationToken);
            
            eventBatch.AddUserPropertyToEvents("Installation ID", installationIdProvider.GetInstallationId().ToString());
            eventBatch.AddUserPropertyToEvents("Host Environment", hostEnvironment.ToString("G"));
            eventBatch.AddUserPropertyToEvents("License Hash", serialNumberHash);
            eventBatch.AddUserPropertyToEvents("License Id", currentLicense.SerialNumber);
            eventBatch.AddUserPropertyToEvents("Product", "Octopus Deploy");
            eventBatch.AddUserPropertyToEvents("Version", OctopusApplication.VersionString);
            eventBatch.AddUserPropertyToEvents("Feature Toggles", enabledFeatureToggles);
            eventBatch.AddUserPropertyToEvents("Enabled Feature Toggles", enabledFeatureToggles);
            var featuresConfiguration = await GetFeaturesConfiguration(cancellationToken);
            eventBatch.AddUserPropertyToEvents("Feature Settings", featuresConfiguration);
            if (licenseType != null)
                eventBatch.AddUserPropertyToEvents("License Type", licenseType);

            // IsDebug is added only in debug mode; otherwise the property is absent rather than
            // false.
            if (IsDebugEnabled)
            {
                eventBatch.AddUserPropertyToEvents("IsDebug", "true");
            }
        }

        /// <summary>
        /// The gate is checked before any HTTP work; when telemetry is off the batch is dropped
        /// without an error.
        /// </summary>
        async Task SendBatch(AmplitudeEventBatchPayload eventBatch, CancellationToken cancellationToken, IPAddress forwardedForIpAddress)
        {
            if (!await ShouldSendTelemetry(cancellationToken))
                return;

            var httpClient = octopusHttpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Add("X-Forwarded-For", forwardedForIpAddress.ToString());
            
            var eventJsonContent = eventBatch.ToJsonContent();
            var result = await httpClient.PostAsync(TelemetryServiceAddress, eventJsonContent, cancellationToken);
            // A non-success status throws HttpRequestException, which propagates to the caller.
            result.EnsureSuccessStatusCode();
        }

        async Task<AmplitudeEventBatchPayload[]> ConstructEventBatchFromBackendEvent(IReadOnlyCollection<BehaviouralAnalyticsEvent> events, CancellationToken cancellationToken)
        {
            // The array is sized from events.Count and filled in enumeration order, with each
            // conversion awaited one at a time.
            var amplitudeEvents = new AmplitudeAnalyticsEvent[events.Count];
            var eventsIdx = 0;
            
            foreach (var evt in events)
            {
                amplitudeEvents[eventsIdx++] = await AmplitudeAnalyticsEvent.CreateFromUserEvent(evt, userDocumentStore, endUserIdGenerator, instanceScopedStringAnonymizer, cancellationToken);
            }
            
            // Chunk keeps event order. Empty input gives zero batches, so nothing is posted.
            var batches = amplitudeEvents.Chunk(MaxEventsPerBatch).ToArray();
            var enrichedPayloads = new AmplitudeEventBatchPayload[batches.Length];
            var enrichedEventsIdx = 0;
            
            foreach (var batch in batches)
            {
                
                // Each payload is created with the clock's current UTC time.
                var payload = AmplitudeEventBatchPayload.CreateFromBackendEvents(clock.GetUtcTime(), batch);

                // Shared properties are added per batch, so the license check and toggle lookup
                // run again for each one, while feature settings come from the cache after the
                // first load.
                await AddCommonUserProperties(payload, cancellationToken);

                // Runs after the shared properties have been added; a fresh call happens for every
                // batch built here.
                payload.AddNewInsertIdToEvents();

                enrichedPayloads[enrichedEventsIdx++] = payload;
            }

            return enrichedPayloads;
        }

        /// <summary>
        /// Telemetry goes out if any one of three conditions holds: the stored setting is on, debug
        /// mode is on, or the effective license enforces telemetry. The store read always happens
        /// first, and || short-circuits, so the license is checked only when the first two
        /// conditions are false.
        /// </summary>
        private async Task<bool> ShouldSendTelemetry(CancellationToken cancellationToken)
        {
            return await IsTelemetryEnabled(cancellationToken)
                    || IsDebugEnabled
                    || cachedLicenseChecker.CheckCurrentLicense().EffectiveLicenseKey.IsTelemetryEnforced;
        }

        private async Task<string[]> GetEnabledFeatureToggles(CancellationToken cancellationToken)
        {
            return await configuredFeatureToggleProvider.GetEnabledFeatureToggleNames(cancellationToken);
        }
        
        private async Task<string[]> GetFeaturesConfiguration(CancellationToken cancellationToken)
        {
            // A cached null counts as a miss, so the features document is loaded again.
            if (memoryCache.TryGetValue(featuresConfigurationCacheKey, out string[]? cachedFeaturesConfiguration) 
                && cachedFeaturesConfiguration != null)
            {
                return cachedFeaturesConfiguration;
            }

            // The features document is read through the unit of work executor rather than a
            // field-held store.
            var featuresConfiguration = await unitOfWorkExecutor.Execute( 
                async (IDocumentStore<FeaturesConfiguration, string> featuresDocumentStore, CancellationToken ct) => 
                {
                    var featuresConfigurationDoc = await featuresDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, ct);
                    return featuresConfigurationDoc;
                }, 
                cancellationToken, 
                nameof(GetFeaturesConfiguration));
            
            var values = featuresConfiguration.GetValues();
            
            // IMemoryCache commits an entry when it is disposed, so the using block is what stores
            // the value. Two concurrent misses can both load, with the later write replacing the
            // earlier one.
            using (var entry = memoryCache.CreateEntry(featuresConfigurationCacheKey))
            {
                entry.SetValue(values)
                    .SetAbsoluteExpiration(cacheExpirationTime);
            }
            
            return values;
        }
    }
}
