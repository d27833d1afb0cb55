/*
 * Declares an instance-level feature toggle built on the injected toggle source. It defaults to
 * true and carries owner, follow-up and removal-deadline metadata.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Orchestration.Targets.Tentacles;

public class AsyncListenerHalibutFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override string Owner => "Executions Foundations Team";
    public override string FollowUp => "Drop the feature toggle once this has been toggled on and released in GA";
    /// <summary>
    /// The removal deadline is taken from FeatureToggleSignificantDates rather than written out as
    /// a literal.
    /// </summary>
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
    public override bool DefaultValue => true;
}
