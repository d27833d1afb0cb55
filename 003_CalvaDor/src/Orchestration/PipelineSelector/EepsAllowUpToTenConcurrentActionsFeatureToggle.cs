/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. Its default
 * is inherited, and its state is read from the source handed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUpToTenConcurrentActionsFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUpToTenConcurrentActionsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-up-to-ten-concurrent-actions";
}
