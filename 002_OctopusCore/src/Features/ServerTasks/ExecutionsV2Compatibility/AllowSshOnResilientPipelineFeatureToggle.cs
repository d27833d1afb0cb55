/*
 * Declares a feature toggle that defaults to on. While it is enabled,
 * V2PipelineSupportedMachineTypes adds SSH endpoints to the deployment target types it accepts.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;

public class AllowSshOnResilientPipelineFeatureToggle : OctopusFeatureToggle
{
    public AllowSshOnResilientPipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner { get; } = "Executions Foundations Team";
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug { get; } = "allow-ssh-on-resilient-pipeline";
    /// <summary>
    /// With a true default, SSH targets pass the check unless the toggle is switched off.
    /// </summary>
    public override bool DefaultValue { get; } = true;
}
