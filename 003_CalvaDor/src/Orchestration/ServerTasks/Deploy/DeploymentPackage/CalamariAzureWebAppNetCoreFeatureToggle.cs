/*
 * Declares a feature toggle read through the injected source and identified by its slug, with an
 * owner and removal deadline; it is enabled by default.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class CalamariAzureWebAppNetCoreFeatureToggle : OctopusFeatureToggle
{
    public CalamariAzureWebAppNetCoreFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "calamari-azure-web-app-net-core";

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override bool DefaultValue => true;
}
