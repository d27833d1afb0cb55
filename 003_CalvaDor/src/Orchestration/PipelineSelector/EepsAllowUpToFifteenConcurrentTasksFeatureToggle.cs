/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. The default
 * value is not overridden, and its state is read from the injected toggle source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUpToFifteenConcurrentTasksFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUpToFifteenConcurrentTasksFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-up-to-fifteen-concurrent-tasks";
}
