/*
 * Declares a feature toggle that is read only from environment variables and is off by default,
 * with an owner and a removal deadline from the shared significant-dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;

public class UseDotnetScriptCSharpExecutorFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
    public override bool DefaultValue => false;
}
