/*
 * Declares a feature toggle with only an owner and a removal deadline. All other behaviour comes
 * from the EnvironmentVariableOnlyFeatureToggle base.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;

public class UseOctopusClassBootstrapperWithDotnetScriptFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2026);
}
