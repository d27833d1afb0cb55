/*
 * Declares a per-instance feature toggle, read through the injected toggle source, that reports an
 * owning team and the instant by which it should be removed.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public class SshConnectionRetryFeatureToggle : InstanceFeatureToggle
    {
        public SshConnectionRetryFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Fire and Motion Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    }
}
