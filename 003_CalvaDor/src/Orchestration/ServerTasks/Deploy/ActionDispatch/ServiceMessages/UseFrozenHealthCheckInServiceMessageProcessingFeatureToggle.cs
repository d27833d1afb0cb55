/*
 * Declares a feature toggle that can only be switched through an environment variable, naming its
 * owning team and a removal deadline.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessages
{
    public class UseFrozenHealthCheckInServiceMessageProcessingFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}
