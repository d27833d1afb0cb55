/*
 * Defines a feature toggle identified by its slug, with an owning team and a removal deadline from
 * FeatureToggleSignificantDates; the constructor hands the toggle source to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsRuleSkipTaskCapCheckFeatureToggle : OctopusFeatureToggle
{
    public EepsRuleSkipTaskCapCheckFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Server at Scale Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "eeps-rule-skip-task-cap-check";
}
