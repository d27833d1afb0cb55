/*
 * Defines an instance-level feature toggle with only an owner and a removal deadline. The base
 * class supplies its default value and everything else.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class FSharpDeprecationFeatureToggle : InstanceFeatureToggle
    {
        public FSharpDeprecationFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);
    }
}
