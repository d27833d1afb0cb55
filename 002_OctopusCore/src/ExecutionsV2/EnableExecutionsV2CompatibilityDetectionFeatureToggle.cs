/*
 * Declares a toggle settable only by environment variable, with no constructor or slug of its own;
 * its owner and removal deadline are given, and it defaults to true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class EnableExecutionsV2CompatibilityDetectionFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);

        public override bool DefaultValue => true;
    }
}
