/*
 * Response carrying one paginated collection of platform hub Git credential resources. The public
 * constructor sets it, and the protected parameterless one leaves it unset for serializers or
 * subclasses.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

public class GetPlatformHubGitCredentialsResponse : IResponse
{
    public GetPlatformHubGitCredentialsResponse(PaginatedCollection<PlatformHubGitCredentialResource> gitCredentials)
    {
        GitCredentials = gitCredentials;
    }
    
    protected GetPlatformHubGitCredentialsResponse() { }
    
    [Required]
    public PaginatedCollection<PlatformHubGitCredentialResource> GitCredentials { get; set; }
}
