/*
 * Declares the feature toggle under the slug below, with its owner and removal deadline. The
 * source goes unchanged to the base class, and no default is overridden, so the base default
 * applies.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class DeleteProcessExecutionAfterCompletionFeatureToggle : OctopusFeatureToggle
    {
        public DeleteProcessExecutionAfterCompletionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "delete-process-execution-after-completion";
    }
}
