/*
 * Declares a feature toggle identified by the slug below. It has an owning team and a removal
 * deadline taken from the shared significant-dates helper. Its default value is true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Features.FeatureToggles.ServerFeatureToggles;

public class UseProcessExecutionForV1PipelineFeatureToggle : OctopusFeatureToggle
{
    public UseProcessExecutionForV1PipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug { get; } = "use-process-execution-for-v1-pipeline";
    public override bool DefaultValue { get; } = true;
    public override string Owner { get; } = "Server at Scale Team";

    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ2(2025);
}
