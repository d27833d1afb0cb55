/*
 * Defines the feature toggle for terminating unresponsive process executions, identified by its
 * slug and given a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public class TerminateUnresponsiveProcessExecutionsFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "terminate-unresponsive-process-executions";
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
}
