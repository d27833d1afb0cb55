/*
 * Declares a feature toggle that is off by default, hands its toggle source to the base class, and
 * overrides the slug, owner, default and removal deadline members.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;

public class DiffableBundledPackagesFeatureToggle : OctopusFeatureToggle
{
    public DiffableBundledPackagesFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "diffable-bundled-packages";
    public override string Owner => "Modern Deployments Team";

    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => false;
}
