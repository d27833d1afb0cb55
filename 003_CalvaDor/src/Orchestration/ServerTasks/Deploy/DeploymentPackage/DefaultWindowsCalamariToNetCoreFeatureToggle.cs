/*
 * Defines a feature toggle that is on by default, identified by its slug and owner, and reads its
 * current state through the toggle source handed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class DefaultWindowsCalamariToNetCoreFeatureToggle : OctopusFeatureToggle
{
    public DefaultWindowsCalamariToNetCoreFeatureToggle(IOctopusFeatureToggleSource source)
        : base(source)
    {
    }

    public override string Owner => "Modern Deployments Team";

    public override string Slug => "default-calamari-to-netcore";

    public override bool DefaultValue => true;

    /// <summary>
    /// The removal deadline is computed once, when the toggle is constructed, and is then kept in a
    /// get-only auto-property.
    /// </summary>
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ3(2025);
}
