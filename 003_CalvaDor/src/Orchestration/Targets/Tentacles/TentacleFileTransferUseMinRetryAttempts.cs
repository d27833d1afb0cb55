/*
 * Declares a feature toggle, controlled only by an environment variable, that is on by default and
 * carries an owner and a removal deadline.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class TentacleFileTransferUseMinRetryAttempts : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Server at Scale Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override bool DefaultValue => true;
    }
}
