/*
 * Declares a feature toggle, off by default, that passes its toggle source to the base class and
 * overrides its slug, owner, removal deadline and default members.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class SupportFullFrameworkToolingFeatureToggle : OctopusFeatureToggle
{
    public SupportFullFrameworkToolingFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "support-full-framework-tooling";
    public override string Owner => "Modern Deployments Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override bool DefaultValue => false;
}
