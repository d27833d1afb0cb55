/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. The
 * default is left to the base class, and the state is read through the toggle source passed to the
 * constructor.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "eeps-allow-upload-s3-step-in-runs-steps-that-may-overload-the-manifest";
}
