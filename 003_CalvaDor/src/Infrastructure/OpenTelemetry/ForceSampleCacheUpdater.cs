/*
 * Every minute, reads the force-sample feature toggle and stores the result in the
 * CachedOpenTelemetryForceSampleToggle it was given. ForceSampleSpanProcessor reads that plain
 * flag synchronously in OnEnd instead of awaiting the toggle.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.BackgroundServices;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class ForceSampleCacheUpdater: IPeriodicBackgroundService
    {
        readonly ForceSampleFeatureToggle forceSampleFeatureToggle;
        readonly CachedOpenTelemetryForceSampleToggle cachedOpenTelemetryForceSampleToggle;
        
        public ForceSampleCacheUpdater(
            ForceSampleFeatureToggle forceSampleFeatureToggle, 
            CachedOpenTelemetryForceSampleToggle cachedOpenTelemetryForceSampleToggle)
        {
            this.forceSampleFeatureToggle = forceSampleFeatureToggle;
            this.cachedOpenTelemetryForceSampleToggle = cachedOpenTelemetryForceSampleToggle;
        }

        public System.TimeSpan NextPollInterval => System.TimeSpan.FromMinutes(1);
        
        public async Task DoWork(CancellationToken cancellationToken)
        {
            // The chained assignment writes the cache and keeps the same value to tag the current
            // polling activity, if there is one, so each poll's result shows up in traces.
            var forceSample = cachedOpenTelemetryForceSampleToggle.IsEnabled = await forceSampleFeatureToggle.IsEnabled(cancellationToken);
            Activity.Current?.AddTag("feature_toggle.force_sample.is_enabled", forceSample);
        }
    }
}
