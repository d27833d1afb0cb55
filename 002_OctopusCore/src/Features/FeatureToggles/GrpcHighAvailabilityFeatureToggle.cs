/*
 * Declares the feature toggle with slug "grpc-high-availability", which reads its state from the
 * injected toggle source, defaults to on and carries a removal deadline.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Grpc.Stream
{
    public class GrpcHighAvailabilityFeatureToggle : OctopusFeatureToggle
    {
        public GrpcHighAvailabilityFeatureToggle(IOctopusFeatureToggleSource config) : base(config)
        {
        }

        public override string Slug => "grpc-high-availability";

        public override string Owner => "Modern Deployments Team";

        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

        public override bool DefaultValue => true;
    }
}
