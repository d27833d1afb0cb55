/*
 * Declares a feature toggle, on by default, that is read only after the resilient-pipeline offline
 * drop toggle is found enabled. Both must be on for offline drop targets to count as supported.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;

public class UseCommonOfflineDropFeatureToggle : OctopusFeatureToggle
{
    public UseCommonOfflineDropFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner { get; } = "Executions Foundations Team";
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug { get; } = "use-common-offline-drop";
    public override bool DefaultValue { get; } = true;
}
