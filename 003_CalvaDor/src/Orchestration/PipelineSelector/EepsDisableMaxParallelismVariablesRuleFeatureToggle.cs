/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. It does not
 * override the default value, and its state is read from the source handed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsDisableMaxParallelismVariablesRuleFeatureToggle : OctopusFeatureToggle
{
    public EepsDisableMaxParallelismVariablesRuleFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "eeps-disable-max-parallelism-variables-rule";
}
