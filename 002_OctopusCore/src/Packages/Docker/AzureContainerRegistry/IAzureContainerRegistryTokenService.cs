/*
 * Gets temporary credentials for an Azure Container Registry feed through OIDC.
 */
using Octopus.Core.Model.Docker;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry;

public interface IAzureContainerRegistryTokenService
{
    TemporaryCredentials FetchCredentialsUsingOidc(AzureContainerRegistryFeed feed);
}
