/*
 * Declares a feature toggle that reads its state through the injected source and supplies its
 * fixed metadata: the slug that identifies it, an owning team, a removal deadline taken from
 * FeatureToggleSignificantDates and a default value of false.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector
{
    public class RespectAnomaliesDuringPipelineSelectionFeatureToggle : OctopusFeatureToggle
    {
        public RespectAnomaliesDuringPipelineSelectionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }
        
        public override string Slug => "respect-anomalies-during-pipeline-selection";
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override bool DefaultValue => false;
    }
}
