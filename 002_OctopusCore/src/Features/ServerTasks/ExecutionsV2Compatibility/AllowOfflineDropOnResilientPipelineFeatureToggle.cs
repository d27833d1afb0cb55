/*
 * Declares a feature toggle that defaults to off. V2PipelineSupportedMachineTypes reads it first
 * when deciding whether offline drop endpoints count as supported deployment targets.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;

public class AllowOfflineDropOnResilientPipelineFeatureToggle : OctopusFeatureToggle
{
    public AllowOfflineDropOnResilientPipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner { get; } = "Executions Foundations Team";
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug { get; } = "allow-offline-drop-on-resilient-pipeline";
    /// <summary>
    /// Because this defaults to false, offline drop targets are reported as unsupported unless this
    /// toggle is enabled, whatever the common offline drop toggle says.
    /// </summary>
    public override bool DefaultValue { get; } = false;
}
