/*
 * Declares a feature toggle that can be set only through an environment variable and defaults to
 * true. It records an owner, a removal target and a follow-up note on when the toggle can be
 * deleted.
 */
using NodaTime.Text;
using Octopus.FeatureToggles;

namespace Octopus.Core.Persistence
{
    public class AllowCompareUsingEquatableFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override bool DefaultValue => true;
        public override string Owner => "Backend Foundations Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);

        public override string FollowUp =>
            $"If we roll this out to cloud for ExecutionsV2 types and 2-3 weeks later we haven't seen any bugs, complaints, or support tickets\n" +
            $"that should be sufficient proof the EquatableSourceGenerator is of high quality, and we can remove the toggle.";
    }
}
