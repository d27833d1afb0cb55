/*
 * Polls once a minute as a periodic background service and asks
 * OpenTelemetryTraceFileExportConfigurationApplier to apply settings whenever the configuration
 * cache key no longer matches the key the pipeline recorded. The cheap comparison here avoids
 * taking the applier's lock and loading settings when nothing changed, and the applier repeats the
 * check under its lock.
 */
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Model.Configuration.OpenTelemetry;

namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public class OpenTelemetryTraceFileExportConfigurationUpdater : IPeriodicBackgroundService
    {
        readonly OpenTelemetryTraceFileExportPipelineProvider openTelemetryTraceFileExportPipelineProvider;
        readonly OpenTelemetryTraceFileExportConfigurationApplier openTelemetryTraceFileExportConfigurationApplier;
        readonly ICacheKeyRetriever cacheKeyRetriever;

        public OpenTelemetryTraceFileExportConfigurationUpdater(
            OpenTelemetryTraceFileExportPipelineProvider openTelemetryTraceFileExportPipelineProvider,
            OpenTelemetryTraceFileExportConfigurationApplier openTelemetryTraceFileExportConfigurationApplier,
            ICacheKeyRetriever cacheKeyRetriever)
        {
            this.openTelemetryTraceFileExportPipelineProvider = openTelemetryTraceFileExportPipelineProvider;
            this.openTelemetryTraceFileExportConfigurationApplier = openTelemetryTraceFileExportConfigurationApplier;
            this.cacheKeyRetriever = cacheKeyRetriever;
            NextPollInterval = TimeSpan.FromMinutes(1);
        }

        public TimeSpan StartDelay
        {
            get
            {
                if (openTelemetryTraceFileExportPipelineProvider.Value is null)
                {
                    // Timeout.Infinite is -1, which gives the infinite TimeSpan that .NET timers
                    // and delays use, chosen when no pipeline exists.
                    return TimeSpan.FromMilliseconds(Timeout.Infinite);
                }

                return TimeSpan.FromMinutes(1);
            }
        }

        /// <summary>
        /// Starts at one minute and changes only to infinite, when DoWork finds no pipeline.
        /// </summary>
        public TimeSpan NextPollInterval { get; private set; }

        public async Task DoWork(CancellationToken cancellationToken)
        {
            var openTelemetryTraceFileExportPipeline = openTelemetryTraceFileExportPipelineProvider.Value;
            if (openTelemetryTraceFileExportPipeline is null)
            {
                // Set before throwing so the infinite interval is in place even though this call
                // fails.
                NextPollInterval = TimeSpan.FromMilliseconds(Timeout.Infinite);

                throw new InvalidOperationException($"{nameof(IOpenTelemetryTraceFileExportPipeline)} instance doesn't exist, cannot proceed");
            }

            var currentCacheKey = await cacheKeyRetriever.GetAsync(OpenTelemetryTraceFileExportConfiguration.CacheKeyId, cancellationToken);

            // Example: recorded key A and current key B, so the applier runs; when both are A
            // nothing happens until the next poll.
            if (currentCacheKey != openTelemetryTraceFileExportPipeline.LastKnownConfigurationCacheKey)
            {
                await openTelemetryTraceFileExportConfigurationApplier.TryApplyLatestConfig(cancellationToken);
            }
        }
    }
}
