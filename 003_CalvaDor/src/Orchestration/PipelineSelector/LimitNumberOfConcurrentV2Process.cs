/*
 * Feature toggle, enabled by default, identified by the slug
 * limit-number-of-concurrent-v2-processes; its current value comes from the injected toggle
 * source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class LimitNumberOfConcurrentV2Process(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override bool DefaultValue => true;
    public override string Slug => "limit-number-of-concurrent-v2-processes";
}
