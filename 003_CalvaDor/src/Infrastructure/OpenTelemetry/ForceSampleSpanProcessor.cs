/*
 * Tags every activity that ends while the cached force-sample flag is set with force_sample,
 * whatever its source.
 */
using System.Diagnostics;
using OpenTelemetry;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class ForceSampleSpanProcessor : BaseProcessor<Activity>
    {
        readonly CachedOpenTelemetryForceSampleToggle forceSampleToggle;
        
        public ForceSampleSpanProcessor(CachedOpenTelemetryForceSampleToggle forceSampleToggle)
        {
            this.forceSampleToggle = forceSampleToggle;
        }
        
        public override void OnEnd(Activity data)
        {
            // Reads a plain cached bool, so OnEnd does no awaiting; the flag follows
            // ForceSampleCacheUpdater's polls.
            if(forceSampleToggle.IsEnabled)
            {
                data.SetTag("force_sample", true);
            }
        }
    }
}
