/*
 * Returns the Git credentials for a list request as a ResourceCollection of GitCredentialResource.
 * The protected constructor leaves the collection null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialsResponse
{
    public GetGitCredentialsResponse(ResourceCollection<GitCredentialResource> gitCredentials)
    {
        GitCredentials = gitCredentials;
    }

    protected GetGitCredentialsResponse()
    {
    }

    [Required]
    public ResourceCollection<GitCredentialResource> GitCredentials { get; set; }
}
