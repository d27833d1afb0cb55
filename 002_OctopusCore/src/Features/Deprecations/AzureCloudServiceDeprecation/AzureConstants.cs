using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

namespace Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;

/// <summary>
/// The Azure build of the deployment tool, named like the other Calamari packages; steps that run
/// with it are the ones the Azure cloud service deprecation looks for.
/// </summary>
public static class AzureConstants
{
    public static readonly CalamariFlavour CalamariAzure = new("Calamari.Azure");
}
