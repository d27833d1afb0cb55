/*
 * Wraps the single GitCredentialResource returned for a by-ID request. The public constructor sets
 * it, and the protected one leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialByIdResponse
{
    public GetGitCredentialByIdResponse(GitCredentialResource gitCredential)
    {
        GitCredential = gitCredential;
    }

    protected GetGitCredentialByIdResponse()
    {
    }

    [Required]
    public GitCredentialResource GitCredential { get; set; }
}
