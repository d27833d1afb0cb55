/*
 * Response carrying one platform hub Git credential resource. The public constructor sets it,
 * while the protected parameterless one leaves it unset for serializers or subclasses.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

public class GetPlatformHubGitCredentialByIdResponse : IResponse
{
    public GetPlatformHubGitCredentialByIdResponse(PlatformHubGitCredentialResource gitCredential)
    {
        GitCredential = gitCredential;
    }
    
    protected GetPlatformHubGitCredentialByIdResponse() { }
    
    [Required]
    public PlatformHubGitCredentialResource GitCredential { get; set; }
}
