/*
 * Returns the result of creating a space Git credential: the new credential's ID and its links.
 * The public constructor sets both values, and the protected one sets neither.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class CreateGitCredentialResponse
{
    public CreateGitCredentialResponse(GitCredentialId id, LinkCollection links)
    {
        Id = id;
        Links = links;
    }

    protected CreateGitCredentialResponse()
    {
    }
        
    [Required]
    public GitCredentialId Id { get; set; }

    [Required]
    public LinkCollection Links { get; set; }
}
