/*
 * Environment-variable-only feature toggle that is on by default and records an owning team and a
 * removal deadline.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace Octopus.Core.Features.ServerTasks
{
    public class RetryServerTaskInitialisationWhenDbTimesOutFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
        public override bool DefaultValue => true;
    }
}
