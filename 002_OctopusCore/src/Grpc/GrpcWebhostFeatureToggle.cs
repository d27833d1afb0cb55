/*
 * Defines an instance-level feature toggle with an owner and a removal deadline. It overrides
 * neither a slug nor a default value, so both come from the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Grpc
{
    public class GrpcWebhostFeatureToggle : InstanceFeatureToggle
    {
        public GrpcWebhostFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
    }
}
