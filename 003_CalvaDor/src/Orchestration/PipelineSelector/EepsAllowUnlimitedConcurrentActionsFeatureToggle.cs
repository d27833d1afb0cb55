/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. Its default
 * is left to the base class, and its state is read from the injected source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUnlimitedConcurrentActionsFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUnlimitedConcurrentActionsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-unlimited-concurrent-actions";
}
