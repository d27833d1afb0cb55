/*
 * Declares a feature toggle that is read only from environment variables, with an owner and
 * removal deadline, and keeps the base class's default value.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;

public class BashParametersArrayFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
}
