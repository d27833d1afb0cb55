/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. It keeps the
 * base class default value and reads its state through the source given to the base.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUpToTwentyConcurrentTasksFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUpToTwentyConcurrentTasksFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-up-to-twenty-concurrent-tasks";
}
