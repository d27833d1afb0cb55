/*
 * Declares the "stepwise-backoff" feature toggle with an owning team and a removal deadline,
 * keeping the base class default value.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model.Machines
{
    public class StepwiseBackoffFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Slug => "stepwise-backoff";

        public override string Owner { get; } = "Executions Foundations Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    }
}
