/*
 * Defines the two deployment slot names, Staging and Production, as string constants.
 */
namespace Octopus.Core.Model.Machines.Endpoints;

public class AzureCloudServiceEndpointDeploymentSlot
{
    public const string Staging = "Staging";
    public const string Production = "Production";
}
