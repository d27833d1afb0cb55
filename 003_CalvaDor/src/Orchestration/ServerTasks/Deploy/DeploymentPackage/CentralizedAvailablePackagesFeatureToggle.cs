/*
 * Instance-level feature toggle that is off unless configured otherwise.
 * DeploymentPackageResolverFactory reads it to choose between centrally available packages and the
 * bundled package store.
 */
using NodaTime;
using Octopus.FeatureToggles;


namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class CentralizedAvailablePackagesFeatureToggle : InstanceFeatureToggle
{
    public CentralizedAvailablePackagesFeatureToggle(IInstanceFeatureToggleSource config) : base(config) {}
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);
    public override bool DefaultValue => false;
}
