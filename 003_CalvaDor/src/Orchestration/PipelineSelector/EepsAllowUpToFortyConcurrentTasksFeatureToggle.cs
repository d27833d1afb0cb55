/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. Its default
 * is inherited, and its state is read through the source given to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUpToFortyConcurrentTasksFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUpToFortyConcurrentTasksFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-up-to-forty-concurrent-tasks";
}
