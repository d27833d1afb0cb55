/*
 * Applies new license text to the server. The text must be non-blank and must parse with the
 * feature parsers. It is then checked by the license checker, and a key that is compliant or is an
 * Octopus Cloud key is accepted. An accepted key is stored as a new license or written over the
 * existing one, after an audit event and a task-cap update. Every lifecycle and built-in feed in
 * every space is then trimmed to the new retention limit, and telemetry is switched on if the key
 * enforces it. Finally the auth cache and the cached license checker are cleared. A rejected key
 * throws DomainException and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Features.Retention;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.Licensing
{
    using BuiltInFeed = Octopus.Core.Model.Feeds.BuiltInFeed;

    /// <summary>
    /// Handles ModifyCurrentLicenseCommand and replies with the raw text and serial number of the
    /// license that was applied.
    /// </summary>
    public class ModifyCurrentLicenseCommandHandler: IHandleCommand<ModifyCurrentLicenseCommand, ModifyCurrentLicenseResponse>
    {
        private readonly IEventStore eventStore;
        private readonly IDocumentStore<License, string> licenseDocumentStore;
        private readonly IDocumentStore<Feed, string> feedDocumentStore;
        private readonly IDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        private readonly ILicenseChecker licenseChecker;
        private readonly ICachedLicenseChecker cachedLicenseChecker;
        /// <summary>
        /// Given the new key before the license document is written, in both the add and the update
        /// branch.
        /// </summary>
        private readonly ITaskCapProvider taskCapProvider;
        private readonly IAuthCache authCache;
        private readonly ICacheInvalidator cacheInvalidator;
        private readonly ILogger logger;
        /// <summary>
        /// The same parsers are used for the candidate text and for the stored license, so both are
        /// read with the same feature rules.
        /// </summary>
        private readonly ILicenseFeatureParser[] licenseFeatureParsers;
        private readonly IDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore;

        public ModifyCurrentLicenseCommandHandler(IEventStore eventStore, IDocumentStore<License, string> licenseDocumentStore,
            IDocumentStore<Feed, string> feedDocumentStore, IDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            ILicenseChecker licenseChecker, ICachedLicenseChecker cachedLicenseChecker,
            ITaskCapProvider taskCapProvider, IAuthCache authCache, ICacheInvalidator cacheInvalidator, ILogger logger,
            ILicenseFeatureParser[] licenseFeatureParsers, IDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore)
        {
            this.eventStore = eventStore;
            this.licenseDocumentStore = licenseDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.licenseChecker = licenseChecker;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.taskCapProvider = taskCapProvider;
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
            this.logger = logger;
            this.licenseFeatureParsers = licenseFeatureParsers;
            this.telemetryConfigurationDocumentStore = telemetryConfigurationDocumentStore;
        }

        public async Task<ModifyCurrentLicenseResponse> Handle(ModifyCurrentLicenseCommand command, CancellationToken cancellationToken)
        {
            // Null, empty and whitespace-only text are rejected here, so the parser only ever sees
            // non-blank text.
            if (string.IsNullOrWhiteSpace(command.LicenseText))
            {
                throw new DomainException("Please provide the text of the license.");
            }

            // A parse failure is logged and its message is thrown unchanged as a DomainException,
            // before anything is read or written.
            if (!LicenseKey.TryParse(command.LicenseText, out var candidateLicenseKey, out var licenseParseError, licenseFeatureParsers))
            {
                logger.Warning("Failed to parse license. {Message}", licenseParseError);
                throw new DomainException(licenseParseError);
            }

            // Read before the compliance check so the accepted branch can choose between Add and
            // Update. Null means no license is stored under License.CurrentId.
            var existingLicense = await licenseDocumentStore.GetOrNullAsync(License.CurrentId, cancellationToken);

            logger.Information("Trying to use your new license...");
            
            // The check runs for every key, Cloud keys included. For Cloud keys the result does
            // not decide acceptance, but its messages are still logged on success.
            var licenseCheckResult = licenseChecker.Check(candidateLicenseKey);

            // A Cloud key skips the compliance gate, so even a non-compliant result is accepted.
            // Other keys need IsCompliant.
            if (candidateLicenseKey.IsOctopusCloud() || licenseCheckResult.IsCompliant)
            {
                logger.Information("The new license will have an EffectiveEndDate: {EffectiveEndDate}", candidateLicenseKey.EffectiveEndDate);

                // First license on this server: the event is recorded as Created and the document
                // is added rather than updated.
                if (existingLicense == null)
                {
                    var newLicense = new License(candidateLicenseKey);
                    logger.Information("There was no existing license");

                    // The event is stored before the document. If Add throws, the event is already
                    // recorded and the exception leaves the handler.
                    await eventStore.StoreAsync<License, string>(
                        Event.Build(EventCategory.Created)
                            .Append("Now using your new license. Happy deployments!")
                            .ForModel(newLicense),
                        cancellationToken
                    );

                    taskCapProvider.UpdateLicense(candidateLicenseKey);

                    await licenseDocumentStore.Add(newLicense, cancellationToken);
                }
                else
                {
                    // Big logging dump
                    ParseAndLogCurrentLicenseDetails(existingLicense);

                    // The document that was read is changed in place, so Update writes back that
                    // same stored license instead of creating a second one.
                    existingLicense.ChangeLicense(candidateLicenseKey);
                    await eventStore.StoreAsync<License, string>(
                        Event.Build(EventCategory.Modified)
                            .Append("Now using your new license. Happy deployments!")
                            .ForModel(existingLicense),
                        cancellationToken
                    );

                    taskCapProvider.UpdateLicense(candidateLicenseKey);

                    await licenseDocumentStore.Update(existingLicense, cancellationToken);
                }

                // Logs every message from the check, whatever its disposition. The rejection path
                // below includes only Error messages.
                logger.Information("Now using your new license. Happy deployments!{NewLine}{LicenseCheckResult}",
                    Environment.NewLine, licenseCheckResult.GetMessages().NewLineSeparate());

                // Uses all permissions and every space partition so feeds in all spaces are
                // adjusted. The cast assumes every FeedType.BuiltIn document is a BuiltInFeed.
                var builtInFeeds = await feedDocumentStore.AsUserWithAllPermissions()
                    .ForAllSpacePartitions()
                    .Query()
                    .Where(f => f.FeedType == FeedType.BuiltIn)
                    .Select(f => (BuiltInFeed)f)
                    .ToListAsync(cancellationToken);

                // Every lifecycle in every space is loaded, because any of them may keep releases
                // longer than the new limit allows.
                var lifecycles = await lifecycleDocumentStore.AsUserWithAllPermissions()
                    .ForAllSpacePartitions()
                    .Query()
                    .ToListAsync(cancellationToken);
                
                // Retention and telemetry are written before the caches are cleared, so nothing
                // can rebuild a cache from data that is about to change.
                await AdjustNonCompliantRetentionPolicies(candidateLicenseKey, lifecycles, builtInFeeds, cancellationToken);
                await UpdateLicenseTelemetryEnforcement(candidateLicenseKey, cancellationToken);

                // Cleared after the license is stored, so entries built under the old license are
                // dropped.
                await cacheInvalidator.Invalidate(authCache, cancellationToken);
                
                // Cleared last, so the next check reads the license just stored instead of a
                // cached result from the previous key.
                cachedLicenseChecker.Invalidate();
            }
            else
            {
                // Rejection path: nothing is stored, no event is recorded and no cache is touched.
                // Only Error messages are logged and thrown.
                logger.Warning("You cannot use this license. Attempting to use it would make this server non-compliant. Here is a summary of the problems which would occur if you applied this license:{NewLine}{LicenseCheckMessages}",
                    Environment.NewLine, licenseCheckResult.GetMessages(LicenseMessageDisposition.Error).NewLineSeparate());

                throw new DomainException("You cannot use this license. Attempting to use it would make this server non-compliant. Here is a summary of the problems which would occur if you applied this license:"
                                                  + Environment.NewLine + licenseCheckResult.GetMessages(LicenseMessageDisposition.Error).NewLineSeparate());
            }

            // Built from the candidate key, which at this point equals what was just stored.
            return new ModifyCurrentLicenseResponse(new LicenseResource
            {
                LicenseText = candidateLicenseKey.RawLicenseKeyText,
                SerialNumber = candidateLicenseKey.SerialNumber,
            });
        }

        /// <summary>
        /// Only ever turns telemetry on. A key without enforcement leaves the current setting as it
        /// is.
        /// </summary>
        private async Task UpdateLicenseTelemetryEnforcement(LicenseKey licenseKey, CancellationToken cancellationToken)
        {
            if (licenseKey.IsTelemetryEnforced)
            {
                // Reads the configuration document with the fixed id "telemetry" and writes it
                // only if it is currently disabled, so an enabled setting causes no write.
                var telemetryConfiguration = await telemetryConfigurationDocumentStore.GetAsync("telemetry", cancellationToken);
                if (!telemetryConfiguration.Enabled)
                {
                    telemetryConfiguration.Enabled = true;
                    await telemetryConfigurationDocumentStore.Update(telemetryConfiguration, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Clamps release retention on lifecycles and their phases, and unreleased-package
        /// retention on built-in feeds, to the key's retention limit.
        /// </summary>
        [SuppressMessage("CodeSmell", "S3776: Cognitive Complexity")]
        async Task AdjustNonCompliantRetentionPolicies(LicenseKey newLicenseKey,
            IEnumerable<Lifecycle> lifecycles,
            IEnumerable<BuiltInFeed> builtInFeeds,
            CancellationToken cancellationToken)
        {
            var newLimit = newLicenseKey.RetentionLimit;
            
            // An unlimited key cannot make any policy non-compliant, so nothing is loaded or
            // written.
            if (newLimit.IsUnlimited)
            {
                return;
            }
            
            //Update non-compliant lifecycle retention policies
            foreach (Lifecycle lifecycle in lifecycles)
            {
                // The lifecycle-level policy is clamped first, then each phase's own policy.
                // EffectiveRetention decides the value that is kept.
                lifecycle.ReleaseRetentionPolicy = EffectiveRetention.DetermineRetentionPeriod(newLimit, lifecycle.ReleaseRetentionPolicy);
                
                foreach (var phase in lifecycle.Phases)
                {
                    phase.ReleaseRetentionPolicy = EffectiveRetention.DetermineRetentionPeriod(newLimit, phase.ReleaseRetentionPolicy);
                }
                
                // Each lifecycle is written back even if neither its own policy nor any phase
                // policy changed, so there is one write per lifecycle.
                await lifecycleDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions().Update(lifecycle, cancellationToken);
            }

            foreach (BuiltInFeed builtInFeed in builtInFeeds)
            {
                // The feed's delete-after-days value is replaced by the days EffectiveRetention
                // computes for this limit, then saved across all spaces.
                builtInFeed.ChangeDeleteUnreleasedPackagesAfterDays(EffectiveRetention.DetermineFeedRetentionDays(newLimit, builtInFeed));
                await feedDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions().Update(builtInFeed, cancellationToken);
            }
        }

        // This code is for diagnostics, please consider if we don't need it before deleting it
        private void ParseAndLogCurrentLicenseDetails(License existingLicense)
        {
            // Only for logging. If the stored license fails to parse, the failure is logged at
            // information level and the replacement goes ahead.
            if (LicenseKey.TryParse(existingLicense, out var existingCurrentLicense, out var licenseParseError, licenseFeatureParsers))
            {
                logger.Information("The existing license had an EffectiveEndDate: {EffectiveEndDate}", existingCurrentLicense.EffectiveEndDate);
                return;
            }

            logger.Information("Parsing of license failed: {Message}", licenseParseError);
        }
    }
}
