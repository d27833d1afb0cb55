/*
 * Declares the feature toggle that OtlpProxy passes to RouteTogglingMiddleware for its traces
 * endpoint, giving its slug, owner and removal deadline, with a default value of on.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class OtlpProxyV2FeatureToggle : OctopusFeatureToggle
    {
        public OtlpProxyV2FeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Backend Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "otlp-proxy-v2";
        public override bool DefaultValue => true;
    }
}
