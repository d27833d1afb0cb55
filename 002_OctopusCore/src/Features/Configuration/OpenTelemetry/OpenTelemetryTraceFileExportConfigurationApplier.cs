/*
 * Pushes the stored trace file export settings into the running pipeline when the configuration
 * cache key differs from the one the pipeline last recorded. Under a single-slot async lock it
 * loads the effective values, applies the license check and an environment override, calls
 * UpdateConfiguration and records the new key. OpenTelemetryTraceFileExportConfigurationUpdater
 * calls it on a timer, and LastKnownConfigurationCacheKey on the pipeline is the state they share.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Nito.AsyncEx;
using Octopus.Core.Configuration;
using Octopus.Core.Properties;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public class OpenTelemetryTraceFileExportConfigurationApplier
    {
        readonly ILogger logger;
        readonly OpenTelemetryTraceFileExportPipelineProvider openTelemetryTraceFileExportPipelineProvider;
        readonly ICacheKeyRetriever cacheKeyRetriever;
        readonly IOpenTelemetryTraceFileExportConfigurationStore openTelemetryTraceFileExportConfigurationStore;
        readonly IOctopusPaths octopusPaths;
        readonly ILicenseChecker licenseChecker;
        /// <summary>
        /// Single slot, so only one apply runs at a time and two callers cannot push settings or
        /// record keys out of order.
        /// </summary>
        readonly SemaphoreSlim mutex = new(1, 1);

        public OpenTelemetryTraceFileExportConfigurationApplier(
            ILogger logger,
            OpenTelemetryTraceFileExportPipelineProvider openTelemetryTraceFileExportPipelineProvider,
            ICacheKeyRetriever cacheKeyRetriever,
            IOpenTelemetryTraceFileExportConfigurationStore openTelemetryTraceFileExportConfigurationStore,
            IOctopusPaths octopusPaths,
            ILicenseChecker licenseChecker)
        {
            this.logger = logger;
            this.openTelemetryTraceFileExportPipelineProvider = openTelemetryTraceFileExportPipelineProvider;
            this.cacheKeyRetriever = cacheKeyRetriever;
            this.openTelemetryTraceFileExportConfigurationStore = openTelemetryTraceFileExportConfigurationStore;
            this.octopusPaths = octopusPaths;
            this.licenseChecker = licenseChecker;
        }

        /// <summary>
        /// Returns false only when no pipeline exists; otherwise true, both when nothing changed
        /// and after applying.
        /// </summary>
        public async Task<bool> TryApplyLatestConfig(CancellationToken cancellationToken)
        {
            var pipeline = openTelemetryTraceFileExportPipelineProvider.Value;
            if (pipeline is null)
            {
                return false;
            }

            // Started after the null check, so no activity is recorded when there is no pipeline.
            using var activity = ActivitySources.Default.StartActivity($"{nameof(OpenTelemetryTraceFileExportConfigurationApplier)}.{nameof(TryApplyLatestConfig)}");

            using (await mutex.LockAsync(cancellationToken))
            {
                // The key is read before the settings, so a change that lands between the two
                // leaves the older key recorded and the next call applies again.
                var currentCacheKey = await cacheKeyRetriever.GetAsync(OpenTelemetryTraceFileExportConfiguration.CacheKeyId, cancellationToken);
                if (pipeline.LastKnownConfigurationCacheKey == currentCacheKey)
                {
                    return true;
                }

                var configurationValues = (await openTelemetryTraceFileExportConfigurationStore.GetConfiguration(cancellationToken)).EffectiveValues;

                var outputDirectory = OpenTelemetryTraceFileExportOutputDirectory.GetFromTelemetryDirectory(octopusPaths.TelemetryDirectory);
                // A null result counts as false.
                var allowInOctopusCloud = EnvironmentVariables.TryGet<bool>("OCTOPUS__OpenTelemetryTraceFileExport__AllowInOctopusCloud") ?? false;
                // Example: Enabled true, IsCurrentOctopusCloudLicense true and the variable unset
                // gives false; with the license check false it gives true; Enabled false always
                // gives false.
                var shouldBeEnabled = configurationValues.Enabled &&
                                      (allowInOctopusCloud || !licenseChecker.IsCurrentOctopusCloudLicense());
                var updatedConfigurationOutcome = await pipeline.UpdateConfiguration(
                    shouldBeEnabled,
                    configurationValues.MaxStorageSizeMegabytes,
                    configurationValues.RetentionDays,
                    outputDirectory,
                    cancellationToken);

                // Only the Enabled and Disabled outcomes are logged; any other outcome passes
                // without a log line.
                if (updatedConfigurationOutcome == IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Enabled)
                {
                    logger.Information($"Started {nameof(IOpenTelemetryTraceFileExportPipeline)}");
                }
                else if (updatedConfigurationOutcome == IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Disabled)
                {
                    logger.Information($"Stopped {nameof(IOpenTelemetryTraceFileExportPipeline)}");
                }

                // Recorded only after UpdateConfiguration returns, so if it throws the key stays
                // old and a later call retries.
                pipeline.LastKnownConfigurationCacheKey = currentCacheKey;
                return true;
            }
        }
    }
}
