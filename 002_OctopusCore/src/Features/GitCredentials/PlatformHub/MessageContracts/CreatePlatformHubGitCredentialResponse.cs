/*
 * Message contract returned after a Platform Hub git credential is created, carrying its required
 * identifier; the protected constructor permits construction without arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class CreatePlatformHubGitCredentialResponse
{
    public CreatePlatformHubGitCredentialResponse(
        GitCredentialId id)
    {
        Id = id;
    }

    protected CreatePlatformHubGitCredentialResponse()
    {
    }

    [Required]
    public GitCredentialId Id { get; set; }
}
