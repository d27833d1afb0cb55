/*
 * Declares a feature toggle whose state is read from the injected source, with its owner, default,
 * removal deadline and slug.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

public class UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle : OctopusFeatureToggle
{
    public UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";

    /// <summary>
    /// When the source gives no value, the toggle is on.
    /// </summary>
    public override bool DefaultValue => true;

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

    /// <summary>
    /// The slug is the key this toggle is looked up by.
    /// </summary>
    public override string Slug => "use-no-op-command-when-skipping-in-deploy-package-step";
}
