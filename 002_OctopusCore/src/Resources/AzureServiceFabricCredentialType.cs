/*
 * Lists the two credential kinds: client credentials and user credentials.
 */
namespace Octopus.Core.Resources
{
    public enum AzureServiceFabricCredentialType
    {
        ClientCredential,
        UserCredential
    }
}
